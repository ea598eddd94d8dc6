/*
 * Moves rows from the legacy event outbox and inbox tables into the message outbox and inbox
 * tables, then drops the legacy tables, as a single EF Core migration written in MySQL-style SQL.
 * Up resolves the four table names, then runs two guarded INSERT…SELECT scripts and the DROP
 * script in that order, so the copies read the legacy tables before they are removed. Each copy
 * script first counts the source table in information_schema and, when it is absent, prepares a
 * harmless SELECT 1 instead. The migration therefore also succeeds on databases that never had the
 * old tables. Down does nothing, so a rollback restores neither the tables nor their rows.
 */
using Fake.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace Fake.Messaging.EntityFrameworkCore.Migrations;

/// <summary>
/// One-shot data migration that carries event_outbox + event_inbox rows
/// into msg_outbox / msg_inbox and then drops the old tables.
/// </summary>
[DbContext(typeof(MessagingDbContext))]
[Migration("20240102000000_MigrateEventLogToMessaging")]
public class MigrateEventLogToMessaging : Migration
{
    /// <summary>
    /// The order of the three Sql calls matters, because moving the DROP script first would destroy
    /// the rows before they are copied; DROP TABLE IF EXISTS keeps that last step from failing when
    /// a legacy table was never created.
    /// </summary>
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // ---------------------------------------------------------------
        // 1. event_outbox → msg_outbox
        // ---------------------------------------------------------------
        // Maps:
        //   Content       → Body
        //   EventTypeName → TypeName
        //   Destination   → synthesised as  "eventbus:<eventTypeName>"
        //   State         → copied as is
        //   Kind = 0
        //   HeadersJson → empty `{}`
        var eventOutbox = FakeDbProperties.GetTableName("event_outbox");
        // The legacy inbox table is the copy source and is dropped later; msgIn is the target.
        var eventInbox = FakeDbProperties.GetTableName("event_inbox");
        // The $$ raw strings interpolate only doubled braces, so the literal '{}' for HeadersJson
        // stays as written. Inside the quoted dynamic SQL every quote is doubled, so ''eventbus:''
        // runs as 'eventbus:', and {{"''''"}} runs as an empty literal. As a result, an
        // EventTypeName of OrderPaid yields the Destination eventbus:OrderPaid, and a null type
        // name yields eventbus:.
        var msgOut = FakeDbProperties.GetTableName("msg_outbox");
        // The NOT EXISTS filters skip outbox rows whose MessageId is already present, and inbox
        // rows already stored under the eventbus consumer group, so running a copy again adds no
        // duplicates.
        var msgIn = FakeDbProperties.GetTableName("msg_inbox");

        // -- event_outbox → msg_outbox -------------------------
        migrationBuilder.Sql($$"""
            SET @__fk_event_outbox_exists := (
                SELECT COUNT(1) FROM information_schema.tables
                WHERE table_schema = DATABASE() AND table_name = '{{eventOutbox}}'
            );
            SET @__sql := IF(
                @__fk_event_outbox_exists > 0,
                'INSERT INTO `{{msgOut}}`
                    (`MessageId`, `Destination`, `Kind`, `Body`, `TypeName`, `TransactionId`, `HeadersJson`,
                     `State`, `TimesSent`, `CreationTime`, `LockExpiresAt`, `LastError`)
                 SELECT
                    `EventId`,
                    CONCAT(''eventbus:'', COALESCE(`EventTypeName`, {{"''''"}})),
                    0,
                    `Content`,
                    `EventTypeName`,
                    `TransactionId`,
                    ''{}'',
                    `State`,
                    `TimesSent`,
                    `CreationTime`,
                    `LockExpiresAt`,
                    NULL
                 FROM `{{eventOutbox}}` src
                 WHERE NOT EXISTS (
                     SELECT 1 FROM `{{msgOut}}` m WHERE m.`MessageId` = src.`EventId`
                 )',
                'SELECT 1');
            PREPARE __stmt FROM @__sql;
            EXECUTE __stmt;
            DEALLOCATE PREPARE __stmt;
            """);

        // -- event_inbox → msg_inbox ---------------------------
        // Similar mapping.
        // consumer_group is forced to 'eventbus' for migrated rows.
        migrationBuilder.Sql($$"""
            SET @__fk_event_inbox_exists := (
                SELECT COUNT(1) FROM information_schema.tables
                WHERE table_schema = DATABASE() AND table_name = '{{eventInbox}}'
            );
            SET @__sql := IF(
                @__fk_event_inbox_exists > 0,
                'INSERT INTO `{{msgIn}}`
                    (`MessageId`, `ConsumerGroup`, `Kind`, `Body`, `TypeName`, `Destination`, `HeadersJson`,
                     `State`, `ProcessedTime`, `ErrorMessage`)
                 SELECT
                    `EventId`,
                    ''eventbus'',
                    0,
                    `Content`,
                    `EventTypeName`,
                    CONCAT(''eventbus:'', COALESCE(`EventTypeName`, {{"''''"}})),
                    ''{}'',
                    `State`,
                    `ProcessedTime`,
                    `ErrorMessage`
                 FROM `{{eventInbox}}` src
                 WHERE NOT EXISTS (
                     SELECT 1 FROM `{{msgIn}}` m
                     WHERE m.`MessageId` = src.`EventId` AND m.`ConsumerGroup` = ''eventbus''
                 )',
                'SELECT 1');
            PREPARE __stmt FROM @__sql;
            EXECUTE __stmt;
            DEALLOCATE PREPARE __stmt;
            """);

        // ---------------------------------------------------------------
        // 2. Drop old tables
        // ---------------------------------------------------------------
        migrationBuilder.Sql($"""
            DROP TABLE IF EXISTS `{eventInbox}`;
            DROP TABLE IF EXISTS `{eventOutbox}`;
            """);
    }

    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Intentionally empty.
    }
}
