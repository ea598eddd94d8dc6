using System;
using System.Collections.Generic;

namespace Fake.Messaging;

/// <summary>
/// What a caller publishes; the body is the payload object, serialized when it is sent or stored.
/// </summary>
public class Message
{
    public Message(object body, MessageKind kind = MessageKind.Event)
    {
        Body = body;
        Kind = kind;
    }

    public Guid MessageId { get; init; } = Guid.NewGuid();

    public MessageKind Kind { get; init; }

    public object Body { get; init; }

    /// <summary>Null lets the route resolver choose the destination.</summary>
    public string? Destination { get; init; }

    public IReadOnlyDictionary<string, string>? Headers { get; init; }

    /// <summary>Sends straight to the transport, without the outbox.</summary>
    public bool Immediate { get; init; }
}
