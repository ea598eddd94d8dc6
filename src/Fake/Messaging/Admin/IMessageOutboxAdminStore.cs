/*
 * Administrative access to outbox rows: paged filtered queries, lookup by message id, row counts
 * per MessageOutboxState that can be limited to one MessageKind, and a reset of one row by id.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Fake.Messaging.Admin;

public interface IMessageOutboxAdminStore
{
    Task<MessagingPagedResult<OutboxMessageAdminDto>> QueryAsync(MessageOutboxQueryRequest request,
        CancellationToken cancellationToken = default);

    Task<OutboxMessageAdminDto?> FindAsync(Guid messageId, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<OutboxStateCount>> GetStateCountsAsync(MessageKind? kind = null,
        CancellationToken cancellationToken = default);

    Task ResetForRetryAsync(Guid messageId, CancellationToken cancellationToken = default);
}
