/*
 * Extends the producer-side outbox with what a dispatcher needs: fetching pending rows, in batches
 * or by transaction, claiming a row, then marking it published or failed, plus lookup and reset of
 * one row by message id.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Fake.Messaging;

public interface IMessageOutboxStore : IMessageOutbox
{
    Task MarkPublishedAsync(Guid messageId, CancellationToken cancellationToken = default);

    Task MarkPublishFailedAsync(Guid messageId, string error, CancellationToken cancellationToken = default);

    /// <summary>
    /// A null lockTimeout leaves the lock length to the implementation;
    /// MessagingOptions.OutboxLockTimeout defaults to 5 minutes.
    /// </summary>
    Task<bool> TryMarkInProgressAsync(Guid messageId, TimeSpan? lockTimeout = default,
        CancellationToken cancellationToken = default);

    Task<IReadOnlyList<MessageOutboxRecord>> GetPendingAsync(int maxCount, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<MessageOutboxRecord>> GetPendingByTransactionAsync(string transactionId,
        CancellationToken cancellationToken = default);

    Task<MessageOutboxRecord> FindAsync(Guid messageId, CancellationToken cancellationToken = default);

    Task ResetForRetryAsync(Guid messageId, CancellationToken cancellationToken = default);
}
