namespace Fake.Messaging;

/// <summary>
/// The message's own destination, else "eventbus:&lt;type&gt;" for events and "commandbus:&lt;type&gt;"
/// for commands.
/// </summary>
public class MessageRouteResolver : IMessageRouteResolver
{
    public MessageRoute Resolve(Message message)
    {
        var destination = message.Destination;
        if (string.IsNullOrWhiteSpace(destination))
        {
            var prefix = message.Kind == MessageKind.Command ? "commandbus" : "eventbus";
            destination = prefix + ":" + message.Body.GetType().FullName;
        }

        return new MessageRoute(destination, message.Immediate);
    }
}
