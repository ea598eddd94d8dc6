/*
 * States of an inbox row; the numbers are fixed because the State column holds them as int.
 */
namespace Fake.Messaging;

public enum MessageInboxState
{
    Consuming = 0,
    Succeeded = 1,
    Failed = 2,
    NoHandler = 3
}
