/*
 * Stores outbound messages as rows in the messaging context's outbox table and moves each row
 * through its states. An envelope is enqueued on the context's own connection, or inside a
 * caller's open database transaction so the row commits or rolls back with the caller's other
 * writes. The read methods return detached records, Waiting and Failed rows oldest first. The
 * write methods load the tracked row, change its state and save at once. One injected context
 * serves every call, so its connection and transaction are shared by all methods on an instance.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;

namespace Fake.Messaging.EntityFrameworkCore;

public class MessageOutboxStore : IMessageOutboxStore, IMessageOutbox
{
    /// <summary>
    /// Shared by every method. After an enlistment it stays bound to the caller's connection and
    /// transaction for later calls on this instance.
    /// </summary>
    private readonly MessagingDbContext _db;

    public MessageOutboxStore(MessagingDbContext db)
    {
        _db = db;
    }

    public async Task EnqueueAsync(MessageEnvelope envelope, CancellationToken cancellationToken = default)
    {
        _db.OutboxMessages.Add(new MessageOutboxEntry(envelope));
        await _db.SaveChangesAsync(cancellationToken);
    }

    public async Task EnqueueInTransactionAsync(MessageEnvelope envelope, object underlyingTransaction,
        CancellationToken cancellationToken = default)
    {
        // Must run before Add and SaveChanges so the insert goes out on the caller's connection
        // inside their transaction. A null or unrecognised transaction object leaves the context
        // on its own connection, and saving commits on its own.
        EnlistInAmbientTransaction(underlyingTransaction);

        _db.OutboxMessages.Add(new MessageOutboxEntry(envelope));

        await _db.SaveChangesAsync(cancellationToken);
    }

    public async Task MarkPublishedAsync(Guid messageId, CancellationToken cancellationToken = default)
    {
        // SingleAsync throws when no row has this id, so marking an unknown message fails rather
        // than doing nothing.
        var entry = await _db.OutboxMessages.SingleAsync(e => e.MessageId == messageId, cancellationToken);

        entry.UpdateState(MessageOutboxState.Succeeded);
        await _db.SaveChangesAsync(cancellationToken);
    }

    public async Task MarkPublishFailedAsync(Guid messageId, string error,
        CancellationToken cancellationToken = default)
    {
        var entry = await _db.OutboxMessages.SingleAsync(e => e.MessageId == messageId, cancellationToken);

        entry.UpdateState(MessageOutboxState.Failed, error);
        await _db.SaveChangesAsync(cancellationToken);
    }

    public async Task<bool> TryMarkInProgressAsync(Guid messageId, TimeSpan? lockTimeout = default, CancellationToken cancellationToken = default)
    {
        var entity = await _db.OutboxMessages
            .FirstOrDefaultAsync(e => e.MessageId == messageId, cancellationToken);

        // An unknown id is a refused claim here, not an error as in the Mark methods.
        if (entity == null)
            return false;

        // 是否需要处理
        var needProcess =
            entity.State == MessageOutboxState.Failed ||
            entity.State == MessageOutboxState.Waiting;

        // Only Waiting or Failed rows can be claimed. Rows in any other state are refused without
        // being changed.
        if (!needProcess)
            return false;

        var now = DateTime.Now;

        // 这个字段必须有值
        var lastModTime = entity.LastModificationTime ??
                          throw new InvalidOperationException("outbox.LastModificationTime is null");

        // --------------------------------------------------
        // 未超时 → 正在被其他 worker 处理
        // --------------------------------------------------
        if (lockTimeout != null)
        {
            // A row modified within the timeout window is treated as held by another worker. For
            // example, with a last change at 10:00 and a 5 minute timeout, claims are refused
            // until after 10:05. With no timeout this check is skipped.
            if (now <= lastModTime + lockTimeout.Value)
                return false;
        }

        // --------------------------
        // 先硬指派为 InProgress 状态
        // --------------------------
        // 在判断超时期之后才更新状态，
        // 因此被拒绝的认领不会留下待保存的修改。
        entity.MarkInProgress(DateTime.UtcNow + lockTimeout);
        // The expiry passed above is UtcNow plus the timeout. It is null when no timeout was
        // given, because adding a null TimeSpan? to a DateTime yields null.
        var affected = await _db.SaveChangesAsync(cancellationToken);
        // Any saved entry counts as a successful claim.
        return affected > 0;
    }

    public async Task<IReadOnlyList<MessageOutboxRecord>> GetPendingAsync(int maxCount,
        CancellationToken cancellationToken = default)
    {
        // Zero or negative counts are rejected before any query runs.
        if (maxCount < 1) throw new ArgumentOutOfRangeException(nameof(maxCount));

        // Failed rows are retried alongside Waiting ones, oldest CreationTime first, matching the
        // (State, CreationTime) index. Untracked reads make the results read-only snapshots.
        var list = await _db.OutboxMessages
            .AsNoTracking()
            .Where(e => e.State == MessageOutboxState.Waiting || e.State == MessageOutboxState.Failed)
            .OrderBy(e => e.CreationTime)
            .Take(maxCount)
            .ToListAsync(cancellationToken);

        return list.Select(e => e.ToRecord()).ToList();
    }

    public async Task<IReadOnlyList<MessageOutboxRecord>> GetPendingByTransactionAsync(string transactionId, CancellationToken cancellationToken = default)
    {
        // Only Waiting rows of this transaction are returned, with no count limit. Failed ones are
        // left to GetPendingAsync.
        var list = await _db.OutboxMessages
            .AsNoTracking()
            .Where(e => e.TransactionId == transactionId && e.State == MessageOutboxState.Waiting)
            .OrderBy(e => e.CreationTime)
            .ToListAsync(cancellationToken);

        return list.Select(e => e.ToRecord()).ToList();
    }

    public async Task<MessageOutboxRecord> FindAsync(Guid messageId, CancellationToken cancellationToken = default)
    {
        var entry = await _db.OutboxMessages.AsNoTracking()
            .SingleOrDefaultAsync(e => e.MessageId == messageId, cancellationToken);

        // Null when no row matches.
        return entry?.ToRecord();
    }

    public async Task ResetForRetryAsync(Guid messageId, CancellationToken cancellationToken = default)
    {
        // A missing row raises an error that names the id.
        var entry = await _db.OutboxMessages
                        .SingleOrDefaultAsync(e => e.MessageId == messageId, cancellationToken)
                    ?? throw new InvalidOperationException($"Outbox message {messageId} was not found.");

        entry.ResetForRetry();
        await _db.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// Accepts a DbTransaction or an EF IDbContextTransaction and points the context at that
    /// transaction's connection and transaction. Anything else, including null, returns with
    /// nothing changed.
    /// </summary>
    private void EnlistInAmbientTransaction(object underlyingTransaction)
    {
        // 入参允许两种形状：DbTransaction（最通用）或 IDbContextTransaction。
        var dbTx = underlyingTransaction as DbTransaction
                   ?? (underlyingTransaction is IDbContextTransaction idt ? idt.GetDbTransaction() : null);

        if (dbTx == null)
            return; // 无 DB 事务场景：上层不需要同事务时入参可以是 null

        var targetConnection = dbTx.Connection
                               ?? throw new InvalidOperationException(
                                   "Ambient DbTransaction has no connection; cannot enlist Messaging Outbox.");

        // 1) 连接对齐：把这个 DbContext 的现有连接换掉
        var facade = _db.Database;
        var currentConnection = facade.GetDbConnection();

        // A second enlistment with the same transaction finds the connections equal and skips the
        // close and swap.
        if (!ReferenceEquals(currentConnection, targetConnection))
        {
            // 开着的话需要先关
            if (currentConnection.State == System.Data.ConnectionState.Open)
                currentConnection.Close();

            // contextOwnsConnection: false 保证 DbContext.Dispose 不会关掉外部连接。
            facade.SetDbConnection(targetConnection, contextOwnsConnection: false);
        }

        // 2) 把 DbTransaction 挂到 facade，使得后续 SaveChanges 复用这个事务。
        var current = facade.CurrentTransaction;

        if (ReferenceEquals(current?.GetDbTransaction(), dbTx))
            return; // 已经是这个事务了

        // From here SaveChanges runs inside dbTx and does not commit it, so committing or rolling
        // back stays with the caller.
        facade.UseTransaction(dbTx);
    }
}
