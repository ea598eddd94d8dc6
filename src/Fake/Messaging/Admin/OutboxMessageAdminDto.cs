/*
 * One outbox row for admin views: send count, lock expiry and last error beside the stored body
 * and transaction id.
 */
using System;

namespace Fake.Messaging.Admin;

public record OutboxMessageAdminDto(
    Guid MessageId,
    string Destination,
    MessageKind Kind,
    string? TypeName,
    string ShortTypeName,
    MessageOutboxState State,
    int TimesSent,
    DateTime CreationTime,
    string TransactionId,
    string Body,
    DateTime? LockExpiresAt,
    string? LastError);
