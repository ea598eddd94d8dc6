/*
 * Publishes messages either directly to a transport or through a transactional outbox tied to the
 * current unit of work. Immediate routes, and calls made with no transactional unit of work, go
 * straight to the first transport that accepts the destination. Otherwise the envelope is written
 * to the outbox inside the unit of work's database transaction. If no database transaction is open
 * yet, it is buffered in the unit of work's items and written on save. When the unit of work
 * completes, each transaction id that received outbox rows is passed to OutboxDispatcher.
 */
using Fake.UnitOfWork;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;

namespace Fake.Messaging.EntityFrameworkCore;

public class ReliableMessagePublisher : IMessagePublisher
{
    private readonly IUnitOfWorkManager _unitOfWorkManager;
    private readonly IServiceProvider _services;
    private readonly OutboxDispatcher _dispatcher;
    private readonly IMessageBodySerializer _serializer;
    private readonly IMessageRouteResolver _routeResolver;

    /// <summary>
    /// These keys name per-unit-of-work items: the buffered envelope list, the set of transaction
    /// ids written to, and a flag showing that handlers are registered.
    /// </summary>
    private const string PendingKey = "Fake.Messaging.Outbox.Pending";
    private const string TxIdsKey = "Fake.Messaging.Outbox.TransactionIds";
    private const string HandlersKey = "Fake.Messaging.Outbox.Handlers";

    public ReliableMessagePublisher(
        IUnitOfWorkManager unitOfWorkManager,
        IServiceProvider serviceProvider,
        OutboxDispatcher dispatcher,
        IMessageBodySerializer serializer,
        IMessageRouteResolver routeResolver)
    {
        _unitOfWorkManager = unitOfWorkManager;
        _services = serviceProvider;
        _dispatcher = dispatcher;
        _serializer = serializer;
        _routeResolver = routeResolver;
    }

    public Task PublishAsync(
        Message message,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(message);

        var route = MessageEnvelopeFactory.ResolveRoute(message, _routeResolver);
        var envelope = MessageEnvelopeFactory.Create(message, _routeResolver, _serializer);

        if (route.Immediate)
        {
            return PublishPhysicalAsync(envelope, cancellationToken);
        }

        return EnqueueAsync(envelope, cancellationToken);
    }

    private async Task PublishPhysicalAsync(
        MessageEnvelope envelope,
        CancellationToken cancellationToken)
    {
        var transports = _services.GetServices<IPhysicalMessageTransport>().ToList();
        var transport = transports.FirstOrDefault(t => t.CanPublish(envelope.Destination))
                        ?? throw new InvalidOperationException(
                            $"No IPhysicalMessageTransport for destination '{envelope.Destination}'.");

        await transport.PublishAsync(envelope, cancellationToken);
    }

    private async Task EnqueueAsync(
        MessageEnvelope envelope,
        CancellationToken cancellationToken)
    {
        var uow = _unitOfWorkManager.Current;
        // Without an ambient transaction there is nothing to enlist in, so the message skips the
        // outbox and is published at once.
        if (uow is null || !uow.Context.IsTransactional)
        {
            await PublishPhysicalAsync(envelope, cancellationToken);
            return;
        }

        var shared = UnitOfWorkSharedDb.FindAny(uow)
            ?? uow.GetAllActiveTransactionApis().OfType<IOutboxEnlistableTransaction>().FirstOrDefault();

        // An outbox row can only be written inside an open database transaction. If none exists
        // yet, the envelope waits for the save-changed handler.
        if (shared?.GetDbTransaction() is not null)
        {
            await SaveAsync(uow, envelope, shared, cancellationToken);
        }
        else
        {
            var pending = uow.GetOrAddItem(PendingKey, _ => new List<MessageEnvelope>());
            pending.Add(envelope);
        }

        EnsureHandlers(uow);
    }

    private void EnsureHandlers(IUnitOfWork uow)
    {
        // TryAdd succeeds only on the first call per unit of work, so both handlers are registered
        // once however many messages are published.
        if (!uow.Items.TryAdd(HandlersKey, true))
        {
            return;
        }

        uow.OnSaveChanged(async () =>
        {
            var pending = uow.GetOrAddItem(PendingKey, _ => new List<MessageEnvelope>());
            if (pending.Count == 0)
            {
                return;
            }

            // The transaction is looked up again at save time, because none was usable when these
            // envelopes were buffered.
            var enlistable = FindEnlistable(uow)
                             ?? throw new InvalidOperationException(
                                 "Pending messaging envelopes but no enlistable DB transaction.");

            // A copy is iterated and the list is cleared only after every save succeeds, so an
            // exception leaves the buffer intact.
            foreach (var env in pending.ToList())
            {
                await SaveAsync(uow, env, enlistable, CancellationToken.None);
            }

            pending.Clear();
        });

        uow.OnCompleted(async () =>
        {
            var txIds = uow.GetOrAddItem(TxIdsKey, _ => new HashSet<string>());
            // For example, three messages saved in one transaction add a single id to the set, so
            // one DispatchByTransactionAsync call covers that transaction.
            foreach (var txId in txIds)
            {
                await _dispatcher.DispatchByTransactionAsync(txId);
            }
        });
    }

    private async Task SaveAsync(IUnitOfWork uow, MessageEnvelope envelope, IOutboxEnlistableTransaction enlistable, CancellationToken cancellationToken)
    {
        var dbTransaction = enlistable.GetDbTransaction() ?? throw new InvalidOperationException("GetDbTransaction() returned null.");
        var store = uow.ServiceProvider.GetRequiredService<IMessageOutboxStore>();
        // An envelope without a TransactionId is copied with the enlisted transaction's id, so
        // DispatchByTransactionAsync can later find the stored row. An envelope that already has
        // an id is stored as is.
        var toSave = envelope.TransactionId is not null
            ? envelope
            : new MessageEnvelope
            {
                MessageId = envelope.MessageId,
                Destination = envelope.Destination,
                Kind = envelope.Kind,
                Body = envelope.Body,
                Headers = envelope.Headers,
                TypeName = envelope.TypeName,
                TransactionId = enlistable.TransactionId.ToString()
            };
        await store.EnqueueInTransactionAsync(toSave, dbTransaction, cancellationToken);

        // The id is recorded only after the row is enqueued, so a failed write adds nothing for
        // the completion handler.
        var txIds = uow.GetOrAddItem(TxIdsKey, _ => new HashSet<string>());
        txIds.Add(enlistable.TransactionId.ToString());
    }

    private static IOutboxEnlistableTransaction? FindEnlistable(IUnitOfWork uow)
    {
        return UnitOfWorkSharedDb.FindAny(uow)
               ?? uow.GetAllActiveTransactionApis().OfType<IOutboxEnlistableTransaction>().FirstOrDefault();
    }
}
