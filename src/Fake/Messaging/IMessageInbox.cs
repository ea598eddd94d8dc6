/*
 * Inbox rows are keyed by message id and consumer group; the three Mark methods match the
 * Succeeded, Failed and NoHandler states, and MessagingOptions.ProcessingLockTimeout sets how long
 * a Consuming row stays locked before another consumer may reclaim it.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Fake.Messaging;

/// <summary>
/// Consumer side of the inbox.
/// </summary>
public interface IMessageInbox
{
    Task<bool> TryBeginAsync(Guid messageId, string consumerGroup, MessageEnvelope envelope,
        bool forceReclaim = false, CancellationToken cancellationToken = default);

    Task MarkSucceededAsync(Guid messageId, string consumerGroup, CancellationToken cancellationToken = default);

    Task MarkFailedAsync(Guid messageId, string consumerGroup, string error,
        CancellationToken cancellationToken = default);

    Task MarkNoHandlerAsync(Guid messageId, string consumerGroup, CancellationToken cancellationToken = default);
}
