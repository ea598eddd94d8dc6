/*
 * Gives admin screens read access to inbox records and a manual retry reset, on top of the
 * messaging DbContext. QueryAsync combines every supplied filter with AND, counts the matches,
 * then returns one page ordered newest first by ProcessedTime. FindAsync and TryResetForRetryAsync
 * both pick the most recently processed entry for a message id, optionally limited to one consumer
 * group. The read paths use AsNoTracking, while the reset path tracks the entity so that
 * SaveChangesAsync persists the change. ResetForRetryAsync throws when no entry matches, and
 * TryResetForRetryAsync returns false instead.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;
using Fake.Messaging.Admin;
using Microsoft.EntityFrameworkCore;

namespace Fake.Messaging.EntityFrameworkCore;

public class MessageInboxAdminStore : IMessageInboxAdminStore
{
    private readonly MessagingDbContext _context;

    public MessageInboxAdminStore(MessagingDbContext context)
    {
        _context = context;
    }

    public async Task<MessagingPagedResult<InboxMessageAdminDto>> QueryAsync(
        MessageInboxQueryRequest request,
        CancellationToken cancellationToken = default)
    {
        // A page index below 1 becomes 1, and the page size is clamped to 1..200 (0 becomes 1, 500
        // becomes 200), so Skip never gets a negative value.
        var pageIndex = Math.Max(1, request.PageIndex);
        var pageSize = Math.Clamp(request.PageSize, 1, 200);

        var query = _context.InboxMessages.AsNoTracking();

        if (request.Kind.HasValue) query = query.Where(e => e.Kind == request.Kind.Value);
        if (request.State.HasValue) query = query.Where(e => e.State == request.State.Value);
        if (request.MessageId.HasValue) query = query.Where(e => e.MessageId == request.MessageId.Value);

        // Blank or whitespace-only text filters are ignored, and the others are trimmed first; the
        // consumer group must match exactly, while destination, content and error are substring
        // matches.
        if (!string.IsNullOrWhiteSpace(request.ConsumerGroup))
        {
            var group = request.ConsumerGroup.Trim();
            query = query.Where(e => e.ConsumerGroup == group);
        }

        if (!string.IsNullOrWhiteSpace(request.Destination))
        {
            var dest = request.Destination.Trim();
            query = query.Where(e => e.Destination != null && e.Destination.Contains(dest));
        }

        if (!string.IsNullOrWhiteSpace(request.TypeName))
        {
            var type = request.TypeName.Trim();
            // Matches the full type name or its last dotted segment: the filter "OrderCreated"
            // matches "Shop.Events.OrderCreated" but not "Shop.Events.XOrderCreated", because the
            // suffix must start with a dot.
            query = query.Where(e => e.TypeName == type || (e.TypeName != null && e.TypeName.EndsWith("." + type)));
        }

        if (!string.IsNullOrWhiteSpace(request.Content))
        {
            var content = request.Content.Trim();
            query = query.Where(e => e.Body.Contains(content));
        }

        if (!string.IsNullOrWhiteSpace(request.Error))
        {
            var error = request.Error.Trim();
            query = query.Where(e => e.ErrorMessage != null && e.ErrorMessage.Contains(error));
        }

        if (!string.IsNullOrWhiteSpace(request.Keyword))
        {
            var kw = request.Keyword.Trim();
            // A keyword that parses as a Guid must equal the message id exactly; any other keyword
            // is matched against the id's text form, so a partial id still finds it. In both cases
            // the error message is searched as well.
            if (Guid.TryParse(kw, out var messageId))
                query = query.Where(e =>
                    e.MessageId == messageId || (e.ErrorMessage != null && e.ErrorMessage.Contains(kw)));
            else
                query = query.Where(e =>
                    e.MessageId.ToString().Contains(kw) || (e.ErrorMessage != null && e.ErrorMessage.Contains(kw)));
        }

        if (request.From.HasValue)
        {
            // From and To are inclusive bounds on ProcessedTime, and both are normalized to UTC
            // before comparison.
            var from = NormalizeUtc(request.From.Value);
            query = query.Where(e => e.ProcessedTime >= from);
        }

        if (request.To.HasValue)
        {
            var to = NormalizeUtc(request.To.Value);
            query = query.Where(e => e.ProcessedTime <= to);
        }

        // The count runs on the filtered query before paging, so the total covers all matches; for
        // example, 45 matches with page size 20 on page 3 skip 40 and return 5 items.
        var total = await query.CountAsync(cancellationToken);
        var items = await query
            .OrderByDescending(e => e.ProcessedTime)
            .Skip((pageIndex - 1) * pageSize)
            .Take(pageSize)
            .ToListAsync(cancellationToken);

        return new MessagingPagedResult<InboxMessageAdminDto>(items.Select(ToDto).ToList(), total, pageIndex, pageSize);
    }

    public async Task<InboxMessageAdminDto?> FindAsync(Guid messageId, string? consumerGroup = null,
        CancellationToken cancellationToken = default)
    {
        var query = _context.InboxMessages.AsNoTracking()
            .Where(e => e.MessageId == messageId);
        if (!string.IsNullOrWhiteSpace(consumerGroup))
            query = query.Where(e => e.ConsumerGroup == consumerGroup.Trim());
        // Entries in different consumer groups can share a message id; without a group filter, the
        // one processed most recently wins.
        var entry = await query.OrderByDescending(e => e.ProcessedTime).FirstOrDefaultAsync(cancellationToken);
        return entry == null ? null : ToDto(entry);
    }

    public async Task<IReadOnlyList<InboxStateCount>> GetStateCountsAsync(MessageKind? kind = null,
        CancellationToken cancellationToken = default)
    {
        var query = _context.InboxMessages.AsNoTracking();
        if (kind.HasValue) query = query.Where(e => e.Kind == kind.Value);
        // Only states that have rows appear in the result; a state with zero entries is simply
        // absent, not reported as 0.
        var rows = await query.GroupBy(e => e.State)
            .Select(g => new { State = g.Key, Count = g.LongCount() })
            .ToListAsync(cancellationToken);
        return rows.Select(r => new InboxStateCount(r.State, r.Count)).ToList();
    }

    public async Task ResetForRetryAsync(Guid messageId, string? consumerGroup = null,
        CancellationToken cancellationToken = default)
    {
        if (!await TryResetForRetryAsync(messageId, consumerGroup, cancellationToken))
            throw new InvalidOperationException($"Inbox message {messageId} was not found.");
    }

    public async Task<bool> TryResetForRetryAsync(Guid messageId, string? consumerGroup = null,
        CancellationToken cancellationToken = default)
    {
        // This query is tracked (no AsNoTracking), so the change made by ResetForRetry is detected
        // and written by SaveChangesAsync.
        var query = _context.InboxMessages.Where(e => e.MessageId == messageId);
        if (!string.IsNullOrWhiteSpace(consumerGroup))
            query = query.Where(e => e.ConsumerGroup == consumerGroup.Trim());
        var entry = await query.OrderByDescending(e => e.ProcessedTime).FirstOrDefaultAsync(cancellationToken);
        if (entry == null) return false;
        // ResetForRetry sets the state to Failed with a reset reason and refreshes ProcessedTime.
        entry.ResetForRetry();
        await _context.SaveChangesAsync(cancellationToken);
        return true;
    }

    /// <summary>
    /// Local times are converted to UTC, and Unspecified values are taken as already being UTC
    /// without any shift.
    /// </summary>
    private static DateTime NormalizeUtc(DateTime value)
    {
        return value.Kind switch
        {
            DateTimeKind.Utc => value,
            DateTimeKind.Local => value.ToUniversalTime(),
            _ => DateTime.SpecifyKind(value, DateTimeKind.Utc)
        };
    }

    /// <summary>
    /// The short type name is the last dotted segment: "Shop.Events.OrderCreated" becomes
    /// "OrderCreated", a name without dots is kept, and a null or empty name becomes an empty
    /// string.
    /// </summary>
    private static InboxMessageAdminDto ToDto(MessageInboxEntry e)
    {
        var typeName = e.TypeName;
        return new InboxMessageAdminDto(
            e.MessageId,
            e.ConsumerGroup,
            e.Kind,
            e.Destination,
            typeName,
            string.IsNullOrEmpty(typeName)
                ? string.Empty
                : typeName.Contains('.')
                    ? typeName.Split('.').Last()
                    : typeName,
            e.State,
            e.ProcessedTime,
            e.ErrorMessage,
            e.Body);
    }
}
