/*
 * Moves stored outbox records to a physical transport and records the outcome in the outbox store.
 * There are three entry points: a batched scan run in parallel, a sequential pass over one
 * transaction's pending records, and a single message looked up by id. All of them end in the
 * private per-record DispatchOneAsync. That method opens its own scope, claims the record,
 * publishes through the first transport that accepts the destination, and marks the record
 * published, or logs the failure and marks it PublishFailed.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System.Linq;
namespace Fake.Messaging.EntityFrameworkCore;

public class OutboxDispatcher : IMessageOutboxDispatcher
{
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly ILogger<OutboxDispatcher> _logger;
    private readonly MessagingOptions _options;

    public OutboxDispatcher(
        IServiceScopeFactory scopeFactory,
        IOptions<MessagingOptions> options,
        ILogger<OutboxDispatcher> logger)
    {
        _scopeFactory = scopeFactory;
        _logger = logger;
        _options = options.Value;
    }

    public async Task DispatchPendingAsync(CancellationToken cancellationToken = default)
    {
        IReadOnlyList<MessageOutboxRecord> pending;
        // The scan scope is disposed before dispatch starts, and each record then gets its own
        // scope in DispatchOneAsync, so parallel workers never share a store instance.
        await using (var scanScope = _scopeFactory.CreateAsyncScope())
        {
            var store = scanScope.ServiceProvider.GetRequiredService<IMessageOutboxStore>();
            // OutboxBatchSize is passed to the store as the batch limit for one scan.
            pending = await store.GetPendingAsync(_options.OutboxBatchSize, cancellationToken);
        }

        if (pending.Count == 0)
        {
            return;
        }

        _logger.LogDebug("Outbox dispatcher found {Count} pending messages", pending.Count);

        // Up to OutboxMaxDegreeOfParallelism records run at once. Because each record's failure is
        // caught and reported as false, one bad record does not stop the rest of the batch.
        await Parallel.ForEachAsync(
            pending,
            new ParallelOptions
            {
                MaxDegreeOfParallelism = _options.OutboxMaxDegreeOfParallelism,
                CancellationToken = cancellationToken
            },
            async (record, ct) =>
            {
                await DispatchOneAsync(record, "scan", throwOnFailure: false, ct);
            });
    }

    public async Task DispatchByTransactionAsync(
        string transactionId,
        CancellationToken cancellationToken = default)
    {
        await using var scope = _scopeFactory.CreateAsyncScope();
        var store = scope.ServiceProvider.GetRequiredService<IMessageOutboxStore>();
        var records = await store.GetPendingByTransactionAsync(transactionId, cancellationToken);
        // Records are dispatched one after another, in the order the store returned them, each in
        // a separate scope of its own.
        foreach (var r in records)
        {
            await DispatchOneAsync(r, "immediate", throwOnFailure: false, cancellationToken);
        }
    }

    public async Task<bool> DispatchOneAsync(Guid messageId, CancellationToken cancellationToken = default)
    {
        await using var scope = _scopeFactory.CreateAsyncScope();
        var store = scope.ServiceProvider.GetRequiredService<IMessageOutboxStore>();
        // A missing id throws here, but a failed publish of a found record returns false instead.
        var record = await store.FindAsync(messageId, cancellationToken)
                     ?? throw new InvalidOperationException($"Outbox message {messageId} was not found.");
        return await DispatchOneAsync(record, "manual", throwOnFailure: false, cancellationToken);
    }

    private async Task<bool> DispatchOneAsync(
        MessageOutboxRecord record,
        string source,
        bool throwOnFailure,
        CancellationToken cancellationToken)
    {
        await using var scope = _scopeFactory.CreateAsyncScope();
        var store = scope.ServiceProvider.GetRequiredService<IMessageOutboxStore>();
        var transports = scope.ServiceProvider.GetServices<IPhysicalMessageTransport>().ToList();

        try
        {
            var timeout = _options.EnableZombieLockRecovery ? (TimeSpan?)_options.OutboxLockTimeout : null;
            // A false result means the claim was refused, so the record is left as it is, is not
            // marked failed, and the call reports false.
            var locked = await store.TryMarkInProgressAsync(record.MessageId, timeout, cancellationToken);
            if (!locked)
            {
                _logger.LogDebug("Outbox message {MessageId} skipped (lock not acquired)", record.MessageId);
                return false;
            }

            // When several transports accept the destination, registration order decides because
            // the first match wins. No match throws, and that is handled below as a failed
            // publish.
            var transport = transports.FirstOrDefault(t => t.CanPublish(record.Destination))
                            ?? throw new InvalidOperationException(
                                $"No IPhysicalMessageTransport for destination '{record.Destination}'.");

            var envelope = record.ToEnvelope();
            await transport.PublishAsync(envelope, cancellationToken);
            // The record is marked published only after the transport call returns. An exception
            // from either step lands in the catch block.
            await store.MarkPublishedAsync(record.MessageId, cancellationToken);

            _logger.LogInformation(
                "Outbox message {MessageId} dispatched (source={Source}, destination={Destination})",
                record.MessageId,
                source,
                record.Destination);

            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(
                ex,
                "Outbox dispatch failed for {MessageId} (source={Source})",
                record.MessageId,
                source);

            // An error while recording the failure is logged and swallowed, so it never replaces
            // the original outcome.
            try
            {
                await store.MarkPublishFailedAsync(record.MessageId, ex.Message, cancellationToken);
            }
            catch (Exception markEx)
            {
                _logger.LogError(
                    markEx,
                    "Failed to mark outbox {MessageId} as PublishFailed",
                    record.MessageId);
            }

            if (throwOnFailure)
                throw;

            return false;
        }
    }
}
