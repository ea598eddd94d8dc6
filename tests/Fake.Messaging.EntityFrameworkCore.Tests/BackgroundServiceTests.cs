/*
 * Drives the two hosted background services against the fixture's database. The outbox scan
 * service runs with no startup delay and a 100 ms interval, and must publish each enqueued row
 * exactly once through the in-memory transport. The inbox cleanup service must delete only old
 * Succeeded rows. Each test builds its own provider with changed options, seeds rows, and passes a
 * completion check to RunUntilAsync, which starts the service, polls the check and stops the
 * service before the assertions run.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Xunit;

namespace Fake.Messaging.EntityFrameworkCore.Tests;

public class BackgroundServiceTests : IClassFixture<MessagingFixture>
{
    private readonly MessagingFixture _fixture;

    public BackgroundServiceTests(MessagingFixture fixture)
    {
        _fixture = fixture;
    }

    /// <summary>Starts the hosted service T, waits until done (10 s at most), stops it.</summary>
    private static async Task RunUntilAsync<T>(IServiceProvider services, Func<Task<bool>> done)
    {
        // Picks the one registered hosted service whose concrete type is T; Single throws if there
        // is none or more than one, so nothing is started.
        var service = services.GetServices<IHostedService>().OfType<T>().Cast<IHostedService>().Single();
        await service.StartAsync(CancellationToken.None);
        // Polls up to 100 times with a 100 ms pause, so about 10 seconds in all; if the check
        // never turns true the loop simply ends and the assertions that follow report the failure.
        for (var i = 0; i < 100 && !await done(); i++)
        {
            await Task.Delay(100);
        }

        // Stopping before asserting keeps the background loop from touching rows while they are
        // checked.
        await service.StopAsync(CancellationToken.None);
    }

    [Fact]
    public async Task Outbox_scan_sends_every_waiting_row_once_by_itself_and_bad_options_stop_it()
    {
        await using var services = _fixture.BuildServices(o =>
        {
            o.OutboxStartupDelay = TimeSpan.Zero;
            o.OutboxScanInterval = TimeSpan.FromMilliseconds(100);
        });
        var ids = new[] { Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid() };
        foreach (var id in ids)
        {
            await _fixture.InScopeAsync<IMessageOutbox>(s => s.EnqueueAsync(new() { MessageId = id, Destination = "o", Body = "{}" }));
        }

        // The rows were enqueued through the fixture's shared provider, but the scan runs in the
        // new provider; both use the same database and the fixture's single Transport, so Sent
        // sees what the service published.
        await RunUntilAsync<OutboxDispatcherBackgroundService>(services, () => Task.FromResult(ids.All(_fixture.Sent)));

        foreach (var id in ids)
        {
            Assert.Single(_fixture.Transport.Published, e => e.MessageId == id);
            var row = await _fixture.FindOutboxAsync(id);
            // Succeeded with TimesSent 1 shows each row was claimed and sent once, with no retry.
            Assert.Equal((MessageOutboxState.Succeeded, 1), (row.State, row.TimesSent));
        }

        // A zero scan interval does not fail when the provider is built or the service resolved,
        // only when StartAsync runs; the message must name the option.
        await using var bad = _fixture.BuildServices(o => o.OutboxScanInterval = TimeSpan.Zero);
        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            bad.GetServices<IHostedService>().OfType<OutboxDispatcherBackgroundService>().Single().StartAsync(CancellationToken.None));
        Assert.Contains(nameof(MessagingOptions.OutboxScanInterval), ex.Message);
    }

    [Fact]
    public async Task Inbox_cleanup_deletes_only_Succeeded_rows_older_than_the_retention()
    {
        await using var services = _fixture.BuildServices(o =>
        {
            o.InboxCleanupStartupDelay = TimeSpan.Zero;
            o.InboxCleanupInterval = TimeSpan.FromMilliseconds(100);
        });
        // Ages are days before now; the expected result puts the retention between 6 and 10 days,
        // and Failed and Consuming rows stay whatever their age.
        var rows = new[]
        {
            (Id: Guid.NewGuid(), State: MessageInboxState.Succeeded, Days: 10),
            (Id: Guid.NewGuid(), State: MessageInboxState.Succeeded, Days: 6),
            (Id: Guid.NewGuid(), State: MessageInboxState.Failed, Days: 10),
            (Id: Guid.NewGuid(), State: MessageInboxState.Consuming, Days: 10)
        };
        foreach (var row in rows)
        {
            await _fixture.InsertAsync("msg_inbox", new
            {
                MessageId = row.Id, ConsumerGroup = "g", Kind = 0, Body = "{}", HeadersJson = "{}",
                State = (int)row.State, ProcessedTime = DateTime.UtcNow.AddDays(-row.Days)
            });
        }

        // Looks a row up by id in consumer group "g", the group every inserted row uses.
        async Task<bool> Exists(Guid id) =>
            await _fixture.InScopeAsync<IMessageInboxStore, MessageInboxRecord?>(s => s.FindAsync(id, "g")) != null;

        // Waits only for the first row to disappear; the other three are checked afterwards in one
        // pass.
        await RunUntilAsync<MessagingInboxCleanupBackgroundService>(services, async () => !await Exists(rows[0].Id));

        Assert.Equal(new[] { false, true, true, true }, await Task.WhenAll(rows.Select(r => Exists(r.Id))));
    }
}
