/*
 * Builds a MessageEnvelope from a Message: the resolver supplies the destination, which must not
 * be blank, the serializer turns the body into text, and the body's full type name is kept for the
 * receiver. TransactionId is left null in envelopes built here.
 */
using System;

namespace Fake.Messaging;

public static class MessageEnvelopeFactory
{
    public static MessageRoute ResolveRoute(Message message, IMessageRouteResolver resolver)
    {
        var route = resolver.Resolve(message);
        // route?.Destination also covers a resolver that returns null; for example a Command with
        // no destination and body type Shop.Order resolves to commandbus:Shop.Order and passes.
        if (string.IsNullOrWhiteSpace(route?.Destination))
        {
            throw new InvalidOperationException($"No destination resolved for message {message.MessageId}.");
        }

        return route;
    }

    public static MessageEnvelope Create(Message message, IMessageRouteResolver resolver,
        IMessageBodySerializer serializer)
    {
        var route = ResolveRoute(message, resolver);
        return new MessageEnvelope
        {
            MessageId = message.MessageId,
            Destination = route.Destination,
            Kind = message.Kind,
            Body = serializer.Serialize(message.Body),
            TypeName = message.Body.GetType().FullName,
            Headers = message.Headers
        };
    }
}
