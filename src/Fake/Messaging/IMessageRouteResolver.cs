/*
 * Chooses a destination and the immediate flag for a message; MessageEnvelopeFactory rejects blank
 * destinations.
 */
namespace Fake.Messaging;

public interface IMessageRouteResolver
{
    MessageRoute Resolve(Message message);
}
