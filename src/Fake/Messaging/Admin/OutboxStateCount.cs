/*
 * Number of outbox rows in one MessageOutboxState, for the admin counts.
 */
namespace Fake.Messaging.Admin;

public record OutboxStateCount(MessageOutboxState State, long Count);
