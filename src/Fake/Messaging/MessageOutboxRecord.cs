/*
 * Outbox row as the store returns it, carrying dispatch bookkeeping (state, times sent, lock
 * expiry, last error) beside the message itself. ToEnvelope rebuilds the MessageEnvelope that is
 * passed on for sending.
 */
using System;
using System.Collections.Generic;

namespace Fake.Messaging;

public class MessageOutboxRecord
{
    public Guid MessageId { get; init; }

    public string Destination { get; init; } = string.Empty;

    public MessageKind Kind { get; init; }

    public string Body { get; init; } = string.Empty;

    public MessageOutboxState State { get; init; }

    public int TimesSent { get; init; }

    public DateTime CreationTime { get; init; }

    public string TransactionId { get; init; } = string.Empty;

    public string? TypeName { get; init; }

    public IReadOnlyDictionary<string, string> Headers { get; init; } = new Dictionary<string, string>();

    public DateTime? LockExpiresAt { get; init; }

    public string? LastError { get; init; }

    /// <summary>
    /// Copies identity, route, body, type name, transaction id and headers but none of the
    /// bookkeeping; unlike envelopes from MessageEnvelopeFactory, this one has TransactionId set,
    /// and Headers defaults to an empty dictionary.
    /// </summary>
    public MessageEnvelope ToEnvelope()
    {
        return new MessageEnvelope
        {
            MessageId = MessageId,
            Destination = Destination,
            Kind = Kind,
            Body = Body,
            TypeName = TypeName,
            TransactionId = TransactionId,
            Headers = Headers
        };
    }
}
