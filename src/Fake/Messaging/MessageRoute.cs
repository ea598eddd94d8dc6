/*
 * Result of route resolution: the destination and whether the message skips the outbox.
 */
namespace Fake.Messaging;

public record MessageRoute(string Destination, bool Immediate);
