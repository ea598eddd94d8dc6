/*
 * Inbox row as the store hands it out: one per message id and consumer group, with state,
 * processing time, any error and the headers, which default to an empty dictionary rather than
 * null.
 */
using System;
using System.Collections.Generic;

namespace Fake.Messaging;

public class MessageInboxRecord
{
    public Guid MessageId { get; init; }

    public string ConsumerGroup { get; init; } = string.Empty;

    public MessageKind Kind { get; init; }

    public string Body { get; init; } = string.Empty;

    public MessageInboxState State { get; init; }

    public DateTime ProcessedTime { get; init; }

    public string? TypeName { get; init; }

    public string? ErrorMessage { get; init; }

    public string? Destination { get; init; }

    public IReadOnlyDictionary<string, string> Headers { get; init; } = new Dictionary<string, string>();
}
