/*
 * Number of inbox rows in one MessageInboxState, for the admin counts.
 */
namespace Fake.Messaging.Admin;

public record InboxStateCount(MessageInboxState State, long Count);
