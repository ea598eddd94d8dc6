using System;
using System.Linq;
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
        await _fixture.SqlAsync("""
            CREATE TABLE event_outbox (EventId char(36) NOT NULL PRIMARY KEY, EventTypeName varchar(512) NULL,
                Content longtext NOT NULL, TransactionId varchar(64) NOT NULL, State int NOT NULL,
                TimesSent int NOT NULL, CreationTime datetime(6) NOT NULL, LockExpiresAt datetime(6) NULL);
            CREATE TABLE event_inbox (EventId char(36) NOT NULL PRIMARY KEY, EventTypeName varchar(512) NULL,
                Content longtext NOT NULL, State int NOT NULL, ProcessedTime datetime(6) NOT NULL,
                ErrorMessage longtext NULL);
            """);
        var outId = Guid.NewGuid();
        var inId = Guid.NewGuid();
        await _fixture.SqlAsync("INSERT INTO event_outbox VALUES ({0}, {1}, {2}, {3}, 0, 2, {4}, NULL)",
            outId.ToString(), "Legacy.OrderPaid", "{\"id\":1}", "tx-1", DateTime.UtcNow);
        await _fixture.SqlAsync("INSERT INTO event_inbox VALUES ({0}, {1}, {2}, 2, {3}, {4})",
            inId.ToString(), "Legacy.OrderShipped", "{\"id\":2}", DateTime.UtcNow, "boom");

        await _fixture.SeedAsync();

        await using var scope = _fixture.Services.CreateAsyncScope();
        var sp = scope.ServiceProvider;
        var outbox = await sp.GetRequiredService<IMessageOutboxStore>().FindAsync(outId);
        Assert.Equal(("eventbus:Legacy.OrderPaid", MessageKind.Event, "{\"id\":1}", "tx-1", 2),
            (outbox.Destination, outbox.Kind, outbox.Body, outbox.TransactionId, outbox.TimesSent));
        // The copied row has a LastModificationTime (server default), so it can be claimed.
        Assert.True(await sp.GetRequiredService<IMessageOutboxStore>().TryMarkInProgressAsync(outId));

        var inbox = await sp.GetRequiredService<IMessageInboxStore>().FindAsync(inId, "eventbus");
        Assert.NotNull(inbox);
        Assert.Equal(("eventbus:Legacy.OrderShipped", MessageInboxState.Failed, "boom"),
            (inbox.Destination, inbox.State, inbox.ErrorMessage));

        var db = sp.GetRequiredService<MessagingDbContext>();
        Assert.Equal(0, await db.Database.SqlQueryRaw<int>(
            "SELECT COUNT(1) AS Value FROM information_schema.tables " +
            "WHERE table_schema = DATABASE() AND table_name IN ({0}, {1})", "event_outbox", "event_inbox").SingleAsync());
        Assert.Equal(2, (await db.Database.GetAppliedMigrationsAsync()).Count());
        Assert.Empty(await db.Database.GetPendingMigrationsAsync());

        // A second seed finds nothing to apply.
        await _fixture.SeedAsync();
    }
}
