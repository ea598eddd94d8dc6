/*
 * Tracks, for each pair of message id and consumer group, whether a consumer may work on a message
 * and how that work ended. TryBeginAsync is the entry point. It inserts a new row and returns
 * true, but when a row already exists or the insert loses a race, it hands off to TryReclaimAsync,
 * which returns true only if the existing row may be taken over. The Mark methods then record the
 * outcome on the tracked row and save it. All methods share one DbContext, so anything left in its
 * change tracker is carried into the next SaveChangesAsync.
 */
using Fake.Messaging.Admin;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Fake.Messaging.EntityFrameworkCore;

public class MessageInboxStore : IMessageInboxStore, IMessageInbox
{
    private MessagingDbContext _db;
    private readonly MessagingOptions _options;

    public MessageInboxStore(MessagingDbContext db, IOptions<MessagingOptions> options)
    {
        _db = db;
        _options = options.Value;
    }

    public async Task<bool> TryBeginAsync(
        Guid messageId,
        string consumerGroup,
        MessageEnvelope envelope,
        bool forceReclaim = false,
        CancellationToken cancellationToken = default)
    {
        // Fast path: a row already exists; decide peek (false) or reclaim (true)
        var existing = await FindTrackedAsync(messageId, consumerGroup, cancellationToken);
        // A row that is already present never gets a second insert. Whether the caller may proceed
        // is decided entirely by the reclaim rules.
        if (existing != null)
        {
            return await TryReclaimAsync(messageId, consumerGroup, forceReclaim, cancellationToken);
        }

        try
        {
            // The catch below depends on the database rejecting a second row for the same message
            // id and consumer group. That rejection is what resolves two consumers inserting at
            // the same moment.
            _db.InboxMessages.Add(new MessageInboxEntry(messageId, consumerGroup, envelope));
            await _db.SaveChangesAsync(cancellationToken);
            return true;
        }
        catch (DbUpdateException ex) when (IsUniqueConstraintViolation(ex))
        {
            // Lost the insert race — discard the doomed insert, then reclaim or skip.
            _db.ChangeTracker.Clear();
            // Without the Clear, the failed entity would stay in the Added state, and the save
            // inside TryReclaimAsync would submit the same insert again. Clear also detaches every
            // other entity tracked by this shared context.
            return await TryReclaimAsync(messageId, consumerGroup, forceReclaim, cancellationToken);
        }
    }

    public async Task MarkSucceededAsync(Guid messageId, string consumerGroup, CancellationToken cancellationToken = default)
    {
        var entry = await FindTrackedAsync(messageId, consumerGroup, cancellationToken);
        // A missing row is ignored here and in the other Mark methods, whereas ResetForRetryAsync
        // throws.
        if (entry == null)
        {
            return;
        }

        entry.MarkAsSucceeded();
        await _db.SaveChangesAsync(cancellationToken);
    }

    public async Task MarkFailedAsync(Guid messageId, string consumerGroup, string error, CancellationToken cancellationToken = default)
    {
        var entry = await FindTrackedAsync(messageId, consumerGroup, cancellationToken);
        if (entry == null)
        {
            return;
        }

        entry.MarkAsFailed(error);
        await _db.SaveChangesAsync(cancellationToken);
    }

    public async Task MarkNoHandlerAsync(Guid messageId, string consumerGroup, CancellationToken cancellationToken = default)
    {
        var entry = await FindTrackedAsync(messageId, consumerGroup, cancellationToken);
        if (entry == null)
        {
            return;
        }

        entry.MarkAsNoHandler();
        await _db.SaveChangesAsync(cancellationToken);
    }

    public async Task ResetForRetryAsync(Guid messageId, string consumerGroup, CancellationToken cancellationToken = default)
    {
        var entry = await FindTrackedAsync(messageId, consumerGroup, cancellationToken)
                    ?? throw new InvalidOperationException($"Inbox message {messageId} / {consumerGroup} was not found.");

        entry.ResetForRetry();
        await _db.SaveChangesAsync(cancellationToken);
    }

    public async Task<MessageInboxRecord?> FindAsync(
        Guid messageId,
        string consumerGroup,
        CancellationToken cancellationToken = default)
    {
        // The read is untracked, so it returns a detached snapshot and adds nothing to the change
        // tracker that the Mark methods later save.
        var entry = await _db.InboxMessages
            .AsNoTracking()
            .SingleOrDefaultAsync(e => e.MessageId == messageId && e.ConsumerGroup == consumerGroup, cancellationToken);

        return entry?.ToRecord();
    }

    /// <summary>
    /// Returns true only after it has switched the row to Consuming and saved it. It returns false
    /// when the row is gone, has already succeeded, or is held by a consumer whose lock is still
    /// fresh.
    /// </summary>
    private async Task<bool> TryReclaimAsync(Guid messageId, string consumerGroup, bool forceReclaim, CancellationToken cancellationToken)
    {
        var entry = await FindTrackedAsync(messageId, consumerGroup, cancellationToken);
        if (entry == null)
        {
            return false;
        }

        if (entry.State == MessageInboxState.Succeeded)
        {
            return false;
        }

        var lockTimeout = _options.ResolveProcessingLockTimeout(entry.TypeName);
        var now = DateTime.UtcNow;
        // The row is stale once its ProcessedTime is older than the timeout. With a 5-minute
        // timeout, ProcessedTime 10:00 and now 10:06, the check is 10:00 < 10:01, so the row is
        // reclaimed. At 10:04 the check fails and the row is left alone.
        var staleLock = entry.State == MessageInboxState.Consuming && entry.ProcessedTime < now - lockTimeout;

        // Failed and NoHandler rows are always retried. With forceReclaim, even a Consuming row
        // whose lock is live is taken over. Succeeded rows were already rejected above.
        var reclaimable = entry.State == MessageInboxState.Failed ||
                          entry.State == MessageInboxState.NoHandler ||
                          staleLock ||
                          (forceReclaim && entry.State == MessageInboxState.Consuming);

        if (!reclaimable)
        {
            return false;
        }

        entry.MarkAsConsuming();
        await _db.SaveChangesAsync(cancellationToken);
        return true;
    }

    /// <summary>
    /// The query is tracked, so changes made through the returned entity are written by the next
    /// SaveChangesAsync. SingleOrDefaultAsync throws if more than one row matches.
    /// </summary>
    private Task<MessageInboxEntry?> FindTrackedAsync(Guid messageId, string consumerGroup, CancellationToken cancellationToken)
    {
        return _db.InboxMessages
            .SingleOrDefaultAsync(e => e.MessageId == messageId && e.ConsumerGroup == consumerGroup, cancellationToken);
    }

    private static bool IsUniqueConstraintViolation(DbUpdateException ex)
    {
        // Providers usually wrap the driver error, so the inner message is checked first. The
        // outer message is used only when there is no inner exception.
        var inner = ex.InnerException?.Message ?? ex.Message;
        return inner.Contains("2627") ||   // SQL Server PK/unique index
               inner.Contains("2601") ||   // SQL Server unique index
               inner.Contains("23505") ||  // PostgreSQL unique violation
               inner.Contains("1062") ||   // MySQL duplicate key
               inner.Contains("UNIQUE", StringComparison.OrdinalIgnoreCase) ||
               inner.Contains("duplicate", StringComparison.OrdinalIgnoreCase);
    }
}
