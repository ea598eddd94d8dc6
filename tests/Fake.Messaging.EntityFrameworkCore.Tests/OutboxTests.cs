using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using MySqlConnector;
using Xunit;

namespace Fake.Messaging.EntityFrameworkCore.Tests;

/// <summary>A broker that takes every destination and fails every send.</summary>
public class FailingTransport : IPhysicalMessageTransport
{
    public bool CanPublish(string destination) => true;

    public Task PublishAsync(MessageEnvelope envelope, CancellationToken cancellationToken = default) =>
        throw new IOException("broker down");
}

public class OutboxTests : IClassFixture<MessagingFixture>, IAsyncLifetime
{
    private readonly MessagingFixture _fixture;
    private readonly AsyncServiceScope _scope;

    public OutboxTests(MessagingFixture fixture)
    {
        _fixture = fixture;
        _scope = fixture.Services.CreateAsyncScope();
    }

    private IMessageOutboxStore Store => _scope.ServiceProvider.GetRequiredService<IMessageOutboxStore>();

    private IMessageOutboxDispatcher Dispatcher => _fixture.Services.GetRequiredService<IMessageOutboxDispatcher>();

    public async Task InitializeAsync() => await _fixture.SqlAsync("DELETE FROM msg_outbox");

    public async Task DisposeAsync() => await _scope.DisposeAsync();

    private async Task<MessageEnvelope> EnqueueAsync(string? transactionId = null)
    {
        var envelope = new MessageEnvelope
        {
            MessageId = Guid.NewGuid(), Destination = "orders", Body = "{}", TransactionId = transactionId
        };
        await Store.EnqueueAsync(envelope);
        return envelope;
    }

    private async Task<MessageOutboxRecord> FindAsync(Guid messageId)
    {
        await using var scope = _fixture.Services.CreateAsyncScope();
        return await scope.ServiceProvider.GetRequiredService<IMessageOutboxStore>().FindAsync(messageId);
    }

    [Fact]
    public async Task Pending_is_Waiting_and_Failed_oldest_first_and_by_transaction_Waiting_only()
    {
        var first = await EnqueueAsync("tx-a");
        var failed = await EnqueueAsync("tx-a");
        var sent = await EnqueueAsync("tx-a");
        var last = await EnqueueAsync("tx-b");
        await Store.MarkPublishFailedAsync(failed.MessageId, "nope");
        await Store.MarkPublishedAsync(sent.MessageId);

        Assert.Equal(new[] { first.MessageId, failed.MessageId, last.MessageId },
            (await Store.GetPendingAsync(10)).Select(r => r.MessageId));
        Assert.Equal(new[] { first.MessageId, failed.MessageId },
            (await Store.GetPendingAsync(2)).Select(r => r.MessageId));
        await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => Store.GetPendingAsync(0));
        Assert.Equal(first.MessageId, Assert.Single(await Store.GetPendingByTransactionAsync("tx-a")).MessageId);
    }

    [Fact]
    public async Task Enqueue_in_the_callers_transaction_commits_and_rolls_back_with_it()
    {
        var envelope = new MessageEnvelope { MessageId = Guid.NewGuid(), Destination = "orders", Body = "{}" };
        await using var connection = new MySqlConnection(_fixture.ConnectionString);
        await connection.OpenAsync();
        await using (var transaction = await connection.BeginTransactionAsync())
        {
            await Store.EnqueueInTransactionAsync(envelope, transaction);
            Assert.Null(await FindAsync(envelope.MessageId));
            await transaction.RollbackAsync();
        }

        Assert.Null(await FindAsync(envelope.MessageId));
    }

    [Fact]
    public async Task DispatchPending_sends_every_pending_row_once()
    {
        var envelopes = new[] { await EnqueueAsync(), await EnqueueAsync(), await EnqueueAsync() };

        await Dispatcher.DispatchPendingAsync();

        foreach (var envelope in envelopes)
        {
            Assert.Single(_fixture.Transport.Published, e => e.MessageId == envelope.MessageId);
            var row = await FindAsync(envelope.MessageId);
            Assert.Equal((MessageOutboxState.Succeeded, 1), (row.State, row.TimesSent));
        }
    }

    [Fact]
    public async Task DispatchOne_marks_a_failed_send_Failed_and_a_reset_row_is_sent_again()
    {
        await Assert.ThrowsAsync<InvalidOperationException>(() => Dispatcher.DispatchOneAsync(Guid.NewGuid()));
        await Assert.ThrowsAsync<InvalidOperationException>(() => Store.ResetForRetryAsync(Guid.NewGuid()));
        var envelope = await EnqueueAsync();

        await using (var failing = _fixture.BuildServices(transports: [new FailingTransport()]))
        {
            Assert.False(await failing.GetRequiredService<IMessageOutboxDispatcher>().DispatchOneAsync(envelope.MessageId));
        }

        var row = await FindAsync(envelope.MessageId);
        Assert.Equal((MessageOutboxState.Failed, 1, "broker down"), (row.State, row.TimesSent, row.LastError));

        // A fresh scope, as an admin call has: this test's store still tracks the row as it enqueued it.
        await using (var scope = _fixture.Services.CreateAsyncScope())
        {
            await scope.ServiceProvider.GetRequiredService<IMessageOutboxStore>().ResetForRetryAsync(envelope.MessageId);
        }

        row = await FindAsync(envelope.MessageId);
        Assert.Equal((MessageOutboxState.Waiting, null), (row.State, row.LastError));

        Assert.True(await Dispatcher.DispatchOneAsync(envelope.MessageId));
        row = await FindAsync(envelope.MessageId);
        Assert.Equal((MessageOutboxState.Succeeded, 2), (row.State, row.TimesSent));
    }

    [Fact]
    public async Task With_zombie_lock_recovery_a_row_modified_within_the_lock_timeout_is_not_claimed()
    {
        var envelope = await EnqueueAsync();
        await using var services = _fixture.BuildServices(o =>
        {
            o.EnableZombieLockRecovery = true;
            o.OutboxLockTimeout = TimeSpan.FromMinutes(1);
        });

        Assert.False(await services.GetRequiredService<IMessageOutboxDispatcher>().DispatchOneAsync(envelope.MessageId));
        var row = await FindAsync(envelope.MessageId);
        Assert.Equal((MessageOutboxState.Waiting, 0), (row.State, row.TimesSent));

        await _fixture.SqlAsync("UPDATE msg_outbox SET LastModificationTime = {0} WHERE MessageId = {1}",
            DateTime.Now.AddMinutes(-2), envelope.MessageId.ToString());
        Assert.True(await services.GetRequiredService<IMessageOutboxDispatcher>().DispatchOneAsync(envelope.MessageId));

        // A claimed row is not claimed again.
        var other = await EnqueueAsync();
        Assert.True(await Store.TryMarkInProgressAsync(other.MessageId));
        Assert.False(await Store.TryMarkInProgressAsync(other.MessageId));
        Assert.False(await Store.TryMarkInProgressAsync(Guid.NewGuid()));
    }
}
