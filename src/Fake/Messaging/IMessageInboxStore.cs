/*
 * Adds to the consumer operations a lookup of one inbox row and a reset, both addressed by message
 * id and consumer group.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Fake.Messaging;

public interface IMessageInboxStore : IMessageInbox
{
    Task ResetForRetryAsync(Guid messageId, string consumerGroup, CancellationToken cancellationToken = default);

    Task<MessageInboxRecord?> FindAsync(Guid messageId, string consumerGroup,
        CancellationToken cancellationToken = default);
}
