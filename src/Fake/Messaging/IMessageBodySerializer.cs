/*
 * Turns a message body object into the string stored in an envelope.
 */
namespace Fake.Messaging;

public interface IMessageBodySerializer
{
    string Serialize(object body);
}
