using System.Threading;
using System.Threading.Tasks;

namespace Fake.Messaging;

/// <summary>
/// Producer side of the outbox.
/// </summary>
public interface IMessageOutbox
{
    Task EnqueueAsync(MessageEnvelope envelope, CancellationToken cancellationToken = default);

    /// <summary>
    /// underlyingTransaction is a DbTransaction or IDbContextTransaction the row is written in.
    /// </summary>
    Task EnqueueInTransactionAsync(MessageEnvelope envelope, object underlyingTransaction,
        CancellationToken cancellationToken = default);
}
