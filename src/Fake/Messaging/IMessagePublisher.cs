/*
 * Publishes one Message; the example host calls it inside a transactional unit of work.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Fake.Messaging;

public interface IMessagePublisher
{
    Task PublishAsync(Message message, CancellationToken cancellationToken = default);
}
