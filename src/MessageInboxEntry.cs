/*
 * An Entity Framework inbox entity that stores one received message for a consumer group, along
 * with its processing state. Properties have private setters and change only through the
 * constructor and the Mark/Reset methods, which also refresh ProcessedTime. The private
 * parameterless constructor is there for materialization. Headers are stored as a JSON string and
 * decoded on demand. ToRecord copies everything into a MessageInboxRecord with the headers already
 * decoded.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace Fake.Messaging.EntityFrameworkCore;

public class MessageInboxEntry
{
    public Guid MessageId { get; private set; }

    public string ConsumerGroup { get; private set; }

    public MessageKind Kind { get; private set; }

    public string Body { get; private set; }

    public string TypeName { get; private set; }

    public string Destination { get; private set; }

    /// <summary>
    /// The "{}" default keeps the column valid JSON even when no headers were set.
    /// </summary>
    public string HeadersJson { get; private set; } = "{}";

    public MessageInboxState State { get; private set; }

    public DateTime ProcessedTime { get; private set; }

    public string ErrorMessage { get; private set; }

    private MessageInboxEntry()
    {
    }

    public MessageInboxEntry(Guid messageId, string consumerGroup, MessageEnvelope envelope)
    {
        MessageId = messageId;
        ConsumerGroup = consumerGroup;
        Kind = envelope.Kind;
        Body = envelope.Body;
        TypeName = envelope.TypeName;
        Destination = envelope.Destination;
        HeadersJson = SerializeHeaders(envelope.Headers);
        // A new entry starts in Consuming, stamped with the current UTC time.
        State = MessageInboxState.Consuming;
        ProcessedTime = DateTime.UtcNow;
    }

    public IReadOnlyDictionary<string, string> GetHeaders()
    {
        return DeserializeHeaders(HeadersJson);
    }

    /// <summary>
    /// Clears any error left over from a previous attempt.
    /// </summary>
    public void MarkAsConsuming()
    {
        State = MessageInboxState.Consuming;
        ErrorMessage = null;
        ProcessedTime = DateTime.UtcNow;
    }

    /// <summary>
    /// ProcessedTime set here is the age that the inbox cleanup service measures against its
    /// retention cutoff when it deletes Succeeded entries.
    /// </summary>
    public void MarkAsSucceeded()
    {
        State = MessageInboxState.Succeeded;
        ProcessedTime = DateTime.UtcNow;
    }

    public void MarkAsFailed(string errorMessage)
    {
        State = MessageInboxState.Failed;
        ErrorMessage = errorMessage;
        ProcessedTime = DateTime.UtcNow;
    }

    public void MarkAsNoHandler(string message = null)
    {
        State = MessageInboxState.NoHandler;
        // If no message is given, a default "No matching handler" text is stored so the error
        // column is not left empty.
        ErrorMessage = message ?? "No matching handler";
        ProcessedTime = DateTime.UtcNow;
    }

    /// <summary>
    /// A reset puts the entry into Failed, not Consuming, and records the reason (or a default
    /// text) as the error.
    /// </summary>
    public void ResetForRetry(string reason = null)
    {
        State = MessageInboxState.Failed;
        ErrorMessage = reason ?? "Reset for manual retry";
        ProcessedTime = DateTime.UtcNow;
    }

    public MessageInboxRecord ToRecord()
    {
        return new MessageInboxRecord
        {
            MessageId = MessageId,
            ConsumerGroup = ConsumerGroup,
            Kind = Kind,
            Body = Body,
            State = State,
            ProcessedTime = ProcessedTime,
            TypeName = TypeName,
            ErrorMessage = ErrorMessage,
            Destination = Destination,
            Headers = GetHeaders()
        };
    }

    private static string SerializeHeaders(IReadOnlyDictionary<string, string> headers)
    {
        // Null or empty header sets are stored as "{}" without calling the serializer.
        if (headers == null || headers.Count == 0)
            return "{}";
        return JsonSerializer.Serialize(headers);
    }

    private static IReadOnlyDictionary<string, string> DeserializeHeaders(string json)
    {
        // Blank text or "{}" returns an empty ordinal dictionary without parsing, and a JSON null
        // also falls back to an empty dictionary.
        if (string.IsNullOrWhiteSpace(json) || json == "{}")
            return new Dictionary<string, string>(StringComparer.Ordinal);
        return JsonSerializer.Deserialize<Dictionary<string, string>>(json) ??
               new Dictionary<string, string>(StringComparer.Ordinal);
    }
}
