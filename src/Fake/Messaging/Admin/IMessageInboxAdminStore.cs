/*
 * Read-and-repair operations over inbox rows for administration: paged filtered queries, lookup of
 * one row, row counts per MessageInboxState that can be limited to one MessageKind, and resets of
 * a row for another attempt.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Fake.Messaging.Admin;

public interface IMessageInboxAdminStore
{
    /// <summary>
    /// Paging and filters come from MessageInboxQueryRequest, whose PageIndex starts at 1 and
    /// PageSize defaults to 20; the result carries TotalCount, PageIndex and PageSize beside the
    /// items.
    /// </summary>
    Task<MessagingPagedResult<InboxMessageAdminDto>> QueryAsync(MessageInboxQueryRequest request,
        CancellationToken cancellationToken = default);

    /// <summary>With no consumer group, the most recently processed row of the message.</summary>
    Task<InboxMessageAdminDto?> FindAsync(Guid messageId, string? consumerGroup = null,
        CancellationToken cancellationToken = default);

    Task<IReadOnlyList<InboxStateCount>> GetStateCountsAsync(MessageKind? kind = null,
        CancellationToken cancellationToken = default);

    Task ResetForRetryAsync(Guid messageId, string? consumerGroup = null,
        CancellationToken cancellationToken = default);

    Task<bool> TryResetForRetryAsync(Guid messageId, string? consumerGroup = null,
        CancellationToken cancellationToken = default);
}
