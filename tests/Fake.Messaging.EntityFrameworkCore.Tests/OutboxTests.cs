/*
 * Covers the outbox store's pending queries, marking and reset, and the dispatcher's single-row
 * send. It also covers optional zombie lock recovery, which lets a row stuck in progress be
 * claimed again. The table is emptied before each test, so pending lists hold only that test's
 * rows. Dispatch runs in providers from BuildServices when a test needs other options or no
 * transport; those providers share the database with the fixture's own.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Fake.Messaging.EntityFrameworkCore.Tests;

public class OutboxTests : IClassFixture<MessagingFixture>, IAsyncLifetime
{
    private readonly MessagingFixture _fixture;

    public OutboxTests(MessagingFixture fixture)
    {
        _fixture = fixture;
    }

    public async Task InitializeAsync() => await _fixture.SqlAsync("DELETE FROM msg_outbox");

    public Task DisposeAsync() => Task.CompletedTask;

    private Task<T> Store<T>(Func<IMessageOutboxStore, Task<T>> call) => _fixture.InScopeAsync(call);

    private Task Store(Func<IMessageOutboxStore, Task> call) => _fixture.InScopeAsync(call);

    private static IMessageOutboxDispatcher Dispatcher(IServiceProvider services) =>
        services.GetRequiredService<IMessageOutboxDispatcher>();

    private async Task<Guid> EnqueueAsync(string? transactionId = null)
    {
        var envelope = new MessageEnvelope { MessageId = Guid.NewGuid(), Destination = "o", Body = "{}", TransactionId = transactionId };
        await Store(s => s.EnqueueAsync(envelope));
        return envelope.MessageId;
    }

    [Fact]
    public async Task Pending_is_Waiting_and_Failed_oldest_first_and_by_transaction_Waiting_only()
    {
        var first = await EnqueueAsync("tx-a");
        var failed = await EnqueueAsync("tx-a");
        var sent = await EnqueueAsync("tx-a");
        var last = await EnqueueAsync("tx-b");
        await Store(s => s.MarkPublishFailedAsync(failed, "nope"));
        await Store(s => s.MarkPublishedAsync(sent));

        // Pending lists Waiting and Failed rows in enqueue order and leaves out the Succeeded row;
        // a limit of 2 cuts the list after the first two.
        Assert.Equal(new[] { first, failed, last }, (await Store(s => s.GetPendingAsync(10))).Select(r => r.MessageId));
        Assert.Equal(new[] { first, failed }, (await Store(s => s.GetPendingAsync(2))).Select(r => r.MessageId));
        // A limit of zero throws instead of returning an empty list.
        await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => Store(s => s.GetPendingAsync(0)));
        // The transaction lookup returns only Waiting rows, so the Failed row in tx-a is excluded.
        Assert.Equal(first, Assert.Single(await Store(s => s.GetPendingByTransactionAsync("tx-a"))).MessageId);
    }

    [Fact]
    public async Task DispatchOne_marks_a_failed_send_Failed_and_a_reset_row_is_sent_again()
    {
        // Dispatching or resetting an id that has no row throws.
        await Assert.ThrowsAsync<InvalidOperationException>(() => Dispatcher(_fixture.Services).DispatchOneAsync(Guid.NewGuid()));
        await Assert.ThrowsAsync<InvalidOperationException>(() => Store(s => s.ResetForRetryAsync(Guid.NewGuid())));
        var id = await EnqueueAsync();

        // With no transport registered, DispatchOneAsync returns false and the row is stored as
        // Failed after one attempt, with an error naming the missing transport.
        await using (var noTransport = _fixture.BuildServices(transports: []))
        {
            Assert.False(await Dispatcher(noTransport).DispatchOneAsync(id));
        }

        var row = await _fixture.FindOutboxAsync(id);
        Assert.Equal((MessageOutboxState.Failed, 1), (row.State, row.TimesSent));
        Assert.StartsWith("No IPhysicalMessageTransport for destination", row.LastError);

        await Store(s => s.ResetForRetryAsync(id));
        row = await _fixture.FindOutboxAsync(id);
        Assert.Equal((MessageOutboxState.Waiting, null), (row.State, row.LastError));

        // The retry counts as a second send, so TimesSent reaches 2 across the failure and the
        // success.
        Assert.True(await Dispatcher(_fixture.Services).DispatchOneAsync(id));
        row = await _fixture.FindOutboxAsync(id);
        Assert.Equal((MessageOutboxState.Succeeded, 2), (row.State, row.TimesSent));
    }

    [Fact]
    public async Task With_zombie_lock_recovery_a_row_modified_within_the_lock_timeout_is_not_claimed()
    {
        var id = await EnqueueAsync();
        // With recovery on and a one-minute lock, a row modified less than a minute ago counts as
        // locked.
        await using var services = _fixture.BuildServices(o =>
        {
            o.EnableZombieLockRecovery = true;
            o.OutboxLockTimeout = TimeSpan.FromMinutes(1);
        });

        var other = await EnqueueAsync();
        // The freshly enqueued row is inside the lock timeout, so the dispatcher refuses to claim
        // it.
        Assert.False(await Dispatcher(services).DispatchOneAsync(id));
        // A refused claim is not written by the store's next save.
        Assert.True(await Store(async s => !await s.TryMarkInProgressAsync(id, TimeSpan.FromMinutes(1)) && await s.TryMarkInProgressAsync(other)));
        var row = await _fixture.FindOutboxAsync(id);
        Assert.Equal((MessageOutboxState.Waiting, 0), (row.State, row.TimesSent));

        // Backdating LastModificationTime by two minutes takes the row past the one-minute
        // timeout, so the next dispatch claims and sends it.
        await _fixture.SqlAsync("UPDATE msg_outbox SET LastModificationTime = {0} WHERE MessageId = {1}",
            DateTime.Now.AddMinutes(-2), id.ToString());
        Assert.True(await Dispatcher(services).DispatchOneAsync(id));

        // Only Waiting and Failed rows are claimed.
        Assert.False(await Store(s => s.TryMarkInProgressAsync(other)));
        // An unknown id is refused with false rather than an exception, unlike DispatchOneAsync
        // and ResetForRetryAsync.
        Assert.False(await Store(s => s.TryMarkInProgressAsync(Guid.NewGuid())));
    }
}
