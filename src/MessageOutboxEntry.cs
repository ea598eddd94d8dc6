/*
 * Entity for one outbox row. The public constructor copies a MessageEnvelope and starts the row in
 * Waiting, with no sends and a UTC creation time. Headers are stored as a JSON string and decoded
 * again on every GetHeaders call. UpdateState, MarkInProgress and ResetForRetry are the only ways
 * to move State, and each manages the lock expiry and last error in its own way.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace Fake.Messaging.EntityFrameworkCore;

public class MessageOutboxEntry
{
    public string HeadersJson { get; private set; } = "{}";

    /// <summary>
    /// Parameterless constructor that Entity Framework uses when it materializes rows.
    /// </summary>
    private MessageOutboxEntry()
    {
    }

    public MessageOutboxEntry(MessageEnvelope envelope)
    {
        MessageId = envelope.MessageId;
        Destination = envelope.Destination;
        Kind = envelope.Kind;
        Body = envelope.Body;
        TypeName = envelope.TypeName;
        // A missing transaction id is stored as an empty string, so the column always holds a
        // value.
        TransactionId = envelope.TransactionId ?? string.Empty;
        HeadersJson = SerializeHeaders(envelope.Headers);
        State = MessageOutboxState.Waiting;
        TimesSent = 0;
        CreationTime = DateTime.UtcNow;
    }

    public Guid MessageId { get; private set; }

    public string Destination { get; private set; }

    public MessageKind Kind { get; private set; }

    public string Body { get; private set; }

    public string? TypeName { get; private set; }

    public string TransactionId { get; private set; }

    public MessageOutboxState State { get; private set; }

    public int TimesSent { get; private set; }

    public DateTime CreationTime { get; private set; }

    public DateTime? LockExpiresAt { get; private set; }

    public string? LastError { get; private set; }

    public DateTime? LastModificationTime { get; private set; }

    public IReadOnlyDictionary<string, string> GetHeaders()
    {
        return DeserializeHeaders(HeadersJson);
    }

    public void UpdateState(MessageOutboxState state, string? error = null)
    {
        State = state;
        // A null error keeps the previous LastError. The lock is cleared only for Waiting and
        // Succeeded, so any other state keeps its LockExpiresAt.
        if (error != null)
        {
            LastError = error;
        }

        if (state is MessageOutboxState.Waiting or MessageOutboxState.Succeeded)
        {
            LockExpiresAt = null;
        }
    }

    public void MarkInProgress(DateTime? lockExpiresAt)
    {
        State = MessageOutboxState.InProgress;
        LockExpiresAt = lockExpiresAt;
        // TimesSent counts claims, not successes, because it grows each time a row is marked in
        // progress.
        TimesSent++;
    }

    public void ResetForRetry()
    {
        State = MessageOutboxState.Waiting;
        LockExpiresAt = null;
        // TimesSent is left as it is, so a reset row keeps its send history.
        LastError = null;
    }

    public MessageOutboxRecord ToRecord()
    {
        return new MessageOutboxRecord
        {
            MessageId = MessageId,
            Destination = Destination,
            Kind = Kind,
            Body = Body,
            State = State,
            TimesSent = TimesSent,
            CreationTime = CreationTime,
            TransactionId = TransactionId,
            TypeName = TypeName,
            Headers = GetHeaders(),
            LockExpiresAt = LockExpiresAt,
            LastError = LastError
        };
    }

    private static string SerializeHeaders(IReadOnlyDictionary<string, string>? headers)
    {
        if (headers == null || headers.Count == 0)
        {
            return "{}";
        }

        return JsonSerializer.Serialize(headers);
    }

    private static IReadOnlyDictionary<string, string> DeserializeHeaders(string json)
    {
        // Empty or "{}" input skips JSON parsing. A literal "null" document also falls back to an
        // empty dictionary.
        if (string.IsNullOrWhiteSpace(json) || json == "{}")
        {
            return new Dictionary<string, string>(StringComparer.Ordinal);
        }

        return JsonSerializer.Deserialize<Dictionary<string, string>>(json) ??
               new Dictionary<string, string>(StringComparer.Ordinal);
    }
}
