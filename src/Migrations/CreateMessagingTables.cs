/*
 * Up creates both tables with MySQL column types, then their indexes; Down drops them in reverse
 * order. Table names come from FakeDbProperties.GetTableName, and the primary key and index names
 * are built from those names, so a table named app_msg_outbox gets PK_app_msg_outbox and
 * ix_app_msg_outbox_kind.
 */
using System;
using Fake.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace Fake.Messaging.EntityFrameworkCore.Migrations;

/// <summary>
/// Creates msg_outbox and msg_inbox as MessagingDbContext configures them. msg_outbox also has
/// LastModificationTime, defaulted by the server so that rows copied by
/// MigrateEventLogToMessaging have it too.
/// </summary>
[DbContext(typeof(MessagingDbContext))]
[Migration("20240101000000_CreateMessagingTables")]
public class CreateMessagingTables : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        var msgOut = FakeDbProperties.GetTableName("msg_outbox");
        var msgIn = FakeDbProperties.GetTableName("msg_inbox");

        migrationBuilder.CreateTable(
            name: msgOut,
            columns: table => new
            {
                MessageId = table.Column<Guid>(type: "char(36)", nullable: false),
                Destination = table.Column<string>(type: "varchar(512)", maxLength: 512, nullable: false),
                Kind = table.Column<int>(type: "int", nullable: false),
                Body = table.Column<string>(type: "longtext", nullable: false),
                TypeName = table.Column<string>(type: "varchar(512)", maxLength: 512, nullable: true),
                TransactionId = table.Column<string>(type: "varchar(64)", maxLength: 64, nullable: false),
                HeadersJson = table.Column<string>(type: "longtext", nullable: false),
                State = table.Column<int>(type: "int", nullable: false),
                TimesSent = table.Column<int>(type: "int", nullable: false),
                CreationTime = table.Column<DateTime>(type: "datetime(6)", nullable: false),
                LockExpiresAt = table.Column<DateTime>(type: "datetime(6)", nullable: true),
                LastError = table.Column<string>(type: "longtext", nullable: true),
                LastModificationTime = table.Column<DateTime>(type: "datetime(6)", nullable: true,
                    defaultValueSql: "CURRENT_TIMESTAMP(6)")
            },
            constraints: table => table.PrimaryKey("PK_" + msgOut, x => x.MessageId));

        // State comes first so that queries filtering on one state and ordering or ranging on
        // CreationTime can use this index.
        migrationBuilder.CreateIndex("ix_" + msgOut + "_state_creation_time", msgOut,
            new[] { "State", "CreationTime" });
        // Supports lookups of all rows written under one transaction id.
        migrationBuilder.CreateIndex("ix_" + msgOut + "_transaction_id", msgOut, "TransactionId");
        // Supports filtering and counting by message kind.
        migrationBuilder.CreateIndex("ix_" + msgOut + "_kind", msgOut, "Kind");

        // One row per message and consumer group: the composite key lets each group record its own
        // outcome for the same message id and rejects a second row for the same pair.
        // ConsumerGroup is varchar(256) rather than longtext because MySQL cannot put a longtext
        // column in a key without a prefix length.
        migrationBuilder.CreateTable(
            name: msgIn,
            columns: table => new
            {
                MessageId = table.Column<Guid>(type: "char(36)", nullable: false),
                ConsumerGroup = table.Column<string>(type: "varchar(256)", maxLength: 256, nullable: false),
                Kind = table.Column<int>(type: "int", nullable: false),
                Body = table.Column<string>(type: "longtext", nullable: false),
                TypeName = table.Column<string>(type: "varchar(512)", maxLength: 512, nullable: true),
                Destination = table.Column<string>(type: "varchar(512)", maxLength: 512, nullable: true),
                HeadersJson = table.Column<string>(type: "longtext", nullable: false),
                State = table.Column<int>(type: "int", nullable: false),
                ProcessedTime = table.Column<DateTime>(type: "datetime(6)", nullable: false),
                ErrorMessage = table.Column<string>(type: "longtext", nullable: true)
            },
            constraints: table => table.PrimaryKey("PK_" + msgIn, x => new { x.MessageId, x.ConsumerGroup }));

        // Supports range queries on ProcessedTime, such as selecting rows older than a cutoff.
        migrationBuilder.CreateIndex("ix_" + msgIn + "_processed_time", msgIn, "ProcessedTime");
        migrationBuilder.CreateIndex("ix_" + msgIn + "_kind", msgIn, "Kind");
    }

    /// <summary>
    /// No foreign key links the two tables, so the drop order carries no constraint.
    /// </summary>
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.DropTable(FakeDbProperties.GetTableName("msg_inbox"));
        migrationBuilder.DropTable(FakeDbProperties.GetTableName("msg_outbox"));
    }
}
