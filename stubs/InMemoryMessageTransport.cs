// Stand-in for a message broker: takes every destination and keeps each published envelope in order.
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Fake.Messaging;

public class InMemoryMessageTransport : IPhysicalMessageTransport
{
    private readonly ConcurrentQueue<MessageEnvelope> _published = new();

    public IReadOnlyList<MessageEnvelope> Published => _published.ToList();

    public bool CanPublish(string destination) => true;

    public Task PublishAsync(MessageEnvelope envelope, CancellationToken cancellationToken = default)
    {
        _published.Enqueue(envelope);
        return Task.CompletedTask;
    }
}
