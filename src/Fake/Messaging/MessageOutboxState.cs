/*
 * States of an outbox row; the numbers are fixed because the State column holds them as int.
 */
namespace Fake.Messaging;

public enum MessageOutboxState
{
    Waiting = 0,
    InProgress = 1,
    Succeeded = 2,
    Failed = 3
}
