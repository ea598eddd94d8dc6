using System;
using System.Collections.Generic;

namespace Fake.Messaging;

/// <summary>
/// A message as it is stored and sent: the body already serialized.
/// </summary>
public class MessageEnvelope
{
    public Guid MessageId { get; init; }

    public string Destination { get; init; } = string.Empty;

    public MessageKind Kind { get; init; }

    public string Body { get; init; } = string.Empty;

    public string? TypeName { get; init; }

    public string? TransactionId { get; init; }

    public IReadOnlyDictionary<string, string>? Headers { get; init; }
}
