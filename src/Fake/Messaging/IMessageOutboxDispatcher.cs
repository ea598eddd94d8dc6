/*
 * Dispatches outbox rows in three scopes: every pending row, the rows written under one
 * transaction id, or one message by its id.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Fake.Messaging;

public interface IMessageOutboxDispatcher
{
    Task DispatchPendingAsync(CancellationToken cancellationToken = default);

    Task DispatchByTransactionAsync(string transactionId, CancellationToken cancellationToken = default);

    Task<bool> DispatchOneAsync(Guid messageId, CancellationToken cancellationToken = default);
}
