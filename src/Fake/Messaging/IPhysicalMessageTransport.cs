using System.Threading;
using System.Threading.Tasks;

namespace Fake.Messaging;

/// <summary>
/// A broker connection, handed in by the application.
/// </summary>
public interface IPhysicalMessageTransport
{
    bool CanPublish(string destination);

    Task PublishAsync(MessageEnvelope envelope, CancellationToken cancellationToken = default);
}
