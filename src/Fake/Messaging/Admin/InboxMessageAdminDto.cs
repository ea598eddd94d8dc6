/*
 * One inbox row as the admin store returns it, keyed by message id and consumer group, with its
 * body as stored text.
 */
using System;

namespace Fake.Messaging.Admin;

public record InboxMessageAdminDto(
    Guid MessageId,
    string ConsumerGroup,
    MessageKind Kind,
    string? Destination,
    string? TypeName,
    string ShortTypeName,
    MessageInboxState State,
    DateTime ProcessedTime,
    string? ErrorMessage,
    string Body);
