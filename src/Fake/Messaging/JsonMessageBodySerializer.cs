/*
 * Serializes by the body's runtime type, so a null body throws here.
 */
using System.Text.Json;

namespace Fake.Messaging;

public class JsonMessageBodySerializer : IMessageBodySerializer
{
    public string Serialize(object body) => JsonSerializer.Serialize(body, body.GetType());
}
