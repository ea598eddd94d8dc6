/*
 * Tests seeding against an empty database. Raw SQL creates the legacy tables event_outbox and
 * event_inbox, and each gets one row. After SeedAsync, the test expects those rows as outbox and
 * inbox records in the new schema, the legacy tables dropped and no migrations pending. A second
 * seed must also run without error.
 */
using System;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Fake.Messaging.EntityFrameworkCore.Tests;

public class SeedTests : IClassFixture<EmptyDatabaseFixture>
{
    private readonly EmptyDatabaseFixture _fixture;

    public SeedTests(EmptyDatabaseFixture fixture)
    {
        _fixture = fixture;
    }

    [Fact]
    public async Task Seed_creates_the_tables_copies_the_legacy_rows_and_drops_the_legacy_tables()
    {
        // Legacy tables keyed by EventId and EventTypeName, created before seeding so the seed
        // finds rows to copy.
        await _fixture.SqlAsync("""
            CREATE TABLE event_outbox (EventId char(36), EventTypeName varchar(512), Content longtext,
                TransactionId varchar(64), State int, TimesSent int, CreationTime datetime(6), LockExpiresAt datetime(6));
            CREATE TABLE event_inbox (EventId char(36), EventTypeName varchar(512), Content longtext, State int,
                ProcessedTime datetime(6), ErrorMessage longtext);
            """);
        var outId = Guid.NewGuid();
        var inId = Guid.NewGuid();
        // TimesSent 2 and TransactionId "tx-1" are checked after the copy.
        await _fixture.InsertAsync("event_outbox", new
        {
            EventId = outId, EventTypeName = "Legacy.OrderPaid", Content = "{\"id\":1}", TransactionId = "tx-1",
            State = 0, TimesSent = 2, CreationTime = DateTime.UtcNow
        });
        // State 2 with an ErrorMessage is expected to arrive as Failed with the same message.
        await _fixture.InsertAsync("event_inbox", new
        {
            EventId = inId, EventTypeName = "Legacy.OrderShipped", Content = "{}", State = 2,
            ProcessedTime = DateTime.UtcNow, ErrorMessage = "boom"
        });

        await _fixture.SeedAsync();

        var outbox = await _fixture.FindOutboxAsync(outId);
        // EventTypeName becomes a destination with the "eventbus:" prefix, and Kind becomes Event.
        Assert.Equal(("eventbus:Legacy.OrderPaid", MessageKind.Event, "{\"id\":1}", "tx-1", 2),
            (outbox.Destination, outbox.Kind, outbox.Body, outbox.TransactionId, outbox.TimesSent));
        // The copied row has a LastModificationTime (server default), so it can be claimed.
        Assert.True(await _fixture.InScopeAsync<IMessageOutboxStore, bool>(s => s.TryMarkInProgressAsync(outId)));
        // Inbox records are looked up by id together with "eventbus".
        var inbox = await _fixture.InScopeAsync<IMessageInboxStore, MessageInboxRecord?>(s => s.FindAsync(inId, "eventbus"));
        Assert.Equal(("eventbus:Legacy.OrderShipped", MessageInboxState.Failed, "boom"),
            (inbox!.Destination, inbox.State, inbox.ErrorMessage));

        await using var scope = _fixture.Services.CreateAsyncScope();
        var db = scope.ServiceProvider.GetRequiredService<MessagingDbContext>();
        // Counts legacy tables still present in the current database; zero means the seed dropped
        // both.
        Assert.Equal(0, await db.Database.SqlQueryRaw<int>(
            "SELECT COUNT(1) AS Value FROM information_schema.tables " +
            "WHERE table_schema = DATABASE() AND table_name IN ({0}, {1})", "event_outbox", "event_inbox").SingleAsync());
        // The seed also applied every migration.
        Assert.Empty(await db.Database.GetPendingMigrationsAsync());

        // A second seed finds nothing to apply.
        await _fixture.SeedAsync();
    }
}
