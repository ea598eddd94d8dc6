/*
 * Serves an admin view of outbox rows: a filtered, paged listing, lookup by id, counts per state,
 * and a manual reset for retry. The read paths use untracked queries and map entities to DTOs
 * through ToDto. Only ResetForRetryAsync loads a tracked entity and saves it. Each filter that is
 * present adds one more Where to a single IQueryable, so all conditions are combined with AND and
 * translated into the count query and the page query.
 */
using Fake.Messaging.Admin;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Fake.Messaging.EntityFrameworkCore;

public class MessageOutboxAdminStore : IMessageOutboxAdminStore
{
    private MessagingDbContext _context;

    public MessageOutboxAdminStore(MessagingDbContext context)
    {
        _context = context;
    }

    public async Task<MessagingPagedResult<OutboxMessageAdminDto>> QueryAsync(
        MessageOutboxQueryRequest request,
        CancellationToken cancellationToken = default)
    {
        // Out-of-range paging values are corrected rather than rejected. PageIndex 0 becomes 1,
        // PageSize 500 becomes 200, and PageSize 0 becomes 1.
        var pageIndex = Math.Max(1, request.PageIndex);
        var pageSize = Math.Clamp(request.PageSize, 1, 200);

        IQueryable<MessageOutboxEntry> query = _context.OutboxMessages
            .AsNoTracking();

        if (request.Kind.HasValue)
        {
            query = query.Where(e => e.Kind == request.Kind.Value);
        }

        if (request.State.HasValue)
        {
            query = query.Where(e => e.State == request.State.Value);
        }

        if (request.MessageId.HasValue)
        {
            query = query.Where(e => e.MessageId == request.MessageId.Value);
        }

        if (!string.IsNullOrWhiteSpace(request.Destination))
        {
            var dest = request.Destination.Trim();
            // Destination, TransactionId and Content are matched as substrings of the trimmed
            // input, not for equality.
            query = query.Where(e => e.Destination.Contains(dest));
        }

        if (!string.IsNullOrWhiteSpace(request.TypeName))
        {
            var type = request.TypeName.Trim();
            // Matches either the full name or the last segment after a dot. "OrderCreated" matches
            // "OrderCreated" and "Sales.OrderCreated", but not "MyOrderCreated".
            query = query.Where(e => e.TypeName == type || (e.TypeName != null && e.TypeName.EndsWith("." + type)));
        }

        if (!string.IsNullOrWhiteSpace(request.TransactionId))
        {
            var tx = request.TransactionId.Trim();
            query = query.Where(e => e.TransactionId.Contains(tx));
        }

        if (!string.IsNullOrWhiteSpace(request.Content))
        {
            var content = request.Content.Trim();
            query = query.Where(e => e.Body.Contains(content));
        }

        if (!string.IsNullOrWhiteSpace(request.Keyword))
        {
            var kw = request.Keyword.Trim();
            // When the keyword parses as a Guid, it must equal the message id exactly. Otherwise
            // it is matched against the id's text. In both cases it may also appear inside the
            // transaction id.
            if (Guid.TryParse(kw, out var messageId))
            {
                query = query.Where(e => e.MessageId == messageId || e.TransactionId.Contains(kw));
            }
            else
            {
                query = query.Where(e => e.MessageId.ToString().Contains(kw) || e.TransactionId.Contains(kw));
            }
        }

        if (request.From.HasValue)
        {
            // CreationTime is written with DateTime.UtcNow, so bounds are converted to UTC first.
            // A value of Unspecified kind is taken to be UTC already.
            var from = NormalizeUtc(request.From.Value);
            query = query.Where(e => e.CreationTime >= from);
        }

        if (request.To.HasValue)
        {
            var to = NormalizeUtc(request.To.Value);
            query = query.Where(e => e.CreationTime <= to);
        }

        if (request.MinTimesSent.HasValue)
        {
            // Both TimesSent bounds are inclusive, as are the From and To bounds.
            query = query.Where(e => e.TimesSent >= request.MinTimesSent.Value);
        }

        if (request.MaxTimesSent.HasValue)
        {
            query = query.Where(e => e.TimesSent <= request.MaxTimesSent.Value);
        }

        // Total counts every filtered row before paging, so it can exceed the page size. The count
        // and the page are two separate database queries.
        var total = await query.CountAsync(cancellationToken);
        // Rows are ordered newest first. PageIndex 3 with PageSize 20 skips 40 rows and returns
        // rows 41–60.
        var entries = await query
            .OrderByDescending(e => e.CreationTime)
            .Skip((pageIndex - 1) * pageSize)
            .Take(pageSize)
            .ToListAsync(cancellationToken);

        return new MessagingPagedResult<OutboxMessageAdminDto>(
            entries.Select(ToDto).ToList(),
            total,
            pageIndex,
            pageSize);
    }

    public async Task<OutboxMessageAdminDto?> FindAsync(Guid messageId, CancellationToken cancellationToken = default)
    {
        var entry = await _context.OutboxMessages
            .AsNoTracking()
            .SingleOrDefaultAsync(e => e.MessageId == messageId, cancellationToken);

        return entry == null ? null : ToDto(entry);
    }

    public async Task<IReadOnlyList<OutboxStateCount>> GetStateCountsAsync(
        MessageKind? kind = null,
        CancellationToken cancellationToken = default)
    {
        IQueryable<MessageOutboxEntry> query = _context.OutboxMessages.AsNoTracking();
        if (kind.HasValue)
        {
            query = query.Where(e => e.Kind == kind.Value);
        }

        // Counting is grouped in the database. A state with no rows is absent from the result
        // rather than reported as zero.
        var rows = await query
            .GroupBy(e => e.State)
            .Select(g => new { State = g.Key, Count = g.LongCount() })
            .ToListAsync(cancellationToken);

        return rows
            .Select(r => new OutboxStateCount(r.State, r.Count))
            .ToList();
    }

    public async Task ResetForRetryAsync(Guid messageId, CancellationToken cancellationToken = default)
    {
        // The query is tracked so that ResetForRetry is saved. It throws when the id does not
        // exist.
        var entry = await _context.OutboxMessages
                        .SingleOrDefaultAsync(e => e.MessageId == messageId, cancellationToken)
                    ?? throw new InvalidOperationException($"Outbox message {messageId} was not found.");

        entry.ResetForRetry();
        await _context.SaveChangesAsync(cancellationToken);
    }

    private static DateTime NormalizeUtc(DateTime value) => value.Kind switch
    {
        DateTimeKind.Utc => value,
        DateTimeKind.Local => value.ToUniversalTime(),
        _ => DateTime.SpecifyKind(value, DateTimeKind.Utc)
    };

    private static OutboxMessageAdminDto ToDto(MessageOutboxEntry e)
    {
        var typeName = e.TypeName;
        // Keeps only the last dot-separated segment, so "Sales.Orders.OrderCreated" gives
        // "OrderCreated". A null or empty type name gives an empty string.
        var shortTypeName = string.IsNullOrEmpty(typeName)
            ? string.Empty
            : typeName.Contains('.')
                ? typeName.Split('.').Last()
                : typeName;

        return new OutboxMessageAdminDto(
            e.MessageId,
            e.Destination,
            e.Kind,
            typeName,
            shortTypeName,
            e.State,
            e.TimesSent,
            e.CreationTime,
            e.TransactionId,
            e.Body,
            e.LockExpiresAt,
            e.LastError);
    }
}
