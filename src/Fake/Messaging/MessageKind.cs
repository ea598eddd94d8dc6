/*
 * Event or Command; the route resolver prefixes commands with commandbus and every other kind with
 * eventbus.
 */
namespace Fake.Messaging;

public enum MessageKind
{
    Event = 0,
    Command = 1
}
