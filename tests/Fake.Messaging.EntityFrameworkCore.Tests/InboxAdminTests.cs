/*
 * Checks the inbox admin store against three fixed rows: i1 and i2 share one message id in the
 * billing and shipping groups, and i3 is a command in billing. InitializeAsync clears msg_inbox
 * and re-inserts the rows before each test, recording a short name per (message id, group). A
 * query result can then be compared as a comma-joined string such as "i3,i2,i1". The tests cover
 * each filter, paging, per-state counts, lookup with and without a group, and the reset that
 * returns a row to Failed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Fake.Messaging.Admin;
using Xunit;

namespace Fake.Messaging.EntityFrameworkCore.Tests;

public class InboxAdminTests : IClassFixture<MessagingFixture>, IAsyncLifetime
{
    /// <summary>
    /// A fixed UTC instant far in the past, so i1 is always older than the other two rows and From
    /// and To can split on one day after it.
    /// </summary>
    private static readonly DateTime Old = new(2024, 1, 1, 0, 0, 0, DateTimeKind.Utc);
    private readonly MessagingFixture _fixture;
    private readonly Guid _id1 = Guid.NewGuid();
    private readonly Guid _id3 = Guid.NewGuid();
    /// <summary>
    /// Keyed by message id and consumer group because i1 and i2 share a message id.
    /// </summary>
    private readonly Dictionary<(Guid, string), string> _names = new();

    public InboxAdminTests(MessagingFixture fixture)
    {
        _fixture = fixture;
    }

    public async Task InitializeAsync()
    {
        // xUnit builds a new instance and calls InitializeAsync before each test, but the database
        // is shared by the class, so rows left by an earlier test, including a reset, are wiped
        // first.
        await _fixture.SqlAsync("DELETE FROM msg_inbox");
        await InsertAsync("i1", _id1, "billing", MessageKind.Event, "Shop.OrderPlaced", "apple", MessageInboxState.Succeeded, "", Old);
        await InsertAsync("i2", _id1, "shipping", MessageKind.Event, "Shop.OrderPlaced", "apple", MessageInboxState.Failed, "timeout", DateTime.UtcNow.AddMinutes(-1));
        await InsertAsync("i3", _id3, "billing", MessageKind.Command, "Shop.ShipOrder", "pear", MessageInboxState.NoHandler, "No matching handler", DateTime.UtcNow);
    }

    public Task DisposeAsync() => Task.CompletedTask;

    private Task InsertAsync(string name, Guid id, string group, MessageKind kind, string type, string body,
        MessageInboxState state, string error, DateTime processed)
    {
        _names[(id, group)] = name;
        return _fixture.InsertAsync("msg_inbox", new
        {
            MessageId = id, ConsumerGroup = group, Kind = (int)kind, Body = body, TypeName = type,
            Destination = (kind == MessageKind.Event ? "eventbus:" : "commandbus:") + type, HeadersJson = "{}",
            State = (int)state, ProcessedTime = processed, ErrorMessage = error
        });
    }

    private Task<T> Admin<T>(Func<IMessageInboxAdminStore, Task<T>> call) => _fixture.InScopeAsync(call);

    /// <summary>
    /// Maps each returned row back to its name; a row not inserted here would throw
    /// KeyNotFoundException.
    /// </summary>
    private async Task<string> Query(MessageInboxQueryRequest request) => string.Join(",",
        (await Admin(s => s.QueryAsync(request))).Items.Select(d => _names[(d.MessageId, d.ConsumerGroup)]));

    [Fact]
    public async Task Query_filters_and_pages_newest_first()
    {
        // With no filter rows come newest ProcessedTime first: i3 (now), i2 (a minute ago), i1
        // (the old instant).
        Assert.Equal("i3,i2,i1", await Query(new()));
        Assert.Equal("i3", await Query(new() { Kind = MessageKind.Command }));
        Assert.Equal("i2", await Query(new() { State = MessageInboxState.Failed }));
        Assert.Equal("i2,i1", await Query(new() { MessageId = _id1 }));
        // The group filter is expected to ignore surrounding spaces, and it matches both billing
        // rows.
        Assert.Equal("i3,i1", await Query(new() { ConsumerGroup = " billing " }));
        Assert.Equal("i3", await Query(new() { Destination = "commandbus" }));
        // "OrderPlaced" matches rows stored as "Shop.OrderPlaced", so the type filter does not
        // need the full name.
        Assert.Equal("i2,i1", await Query(new() { TypeName = "OrderPlaced" }));
        Assert.Equal("i3", await Query(new() { Content = "pear" }));
        Assert.Equal("i2", await Query(new() { Error = "timeout" }));
        // Keyword matches the message id text as well as error text such as "No matching handler".
        Assert.Equal("i3", await Query(new() { Keyword = _id3.ToString() }));
        Assert.Equal("i3", await Query(new() { Keyword = "handler" }));
        // From and To bound ProcessedTime: one day after Old keeps the two recent rows for From
        // and only i1 for To.
        Assert.Equal("i3,i2", await Query(new() { From = Old.AddDays(1) }));
        Assert.Equal("i1", await Query(new() { To = Old.AddDays(1) }));

        // Page 2 of size 2 over three rows holds just the oldest row, so PageIndex counts from 1;
        // TotalCount still reports all three.
        var page = await Admin(s => s.QueryAsync(new() { PageIndex = 2, PageSize = 2 }));
        Assert.Equal((3, _id1, "billing"), (page.TotalCount, page.Items.Single().MessageId, page.Items.Single().ConsumerGroup));
    }

    [Fact]
    public async Task Find_state_counts_and_reset_for_retry()
    {
        // With the group omitted, the test expects the shipping row of the two rows that share
        // this id.
        Assert.Equal("shipping", (await Admin(s => s.FindAsync(_id1)))!.ConsumerGroup);
        var billing = await Admin(s => s.FindAsync(_id1, "billing"));
        // ShortTypeName turns "Shop.OrderPlaced" into "OrderPlaced".
        Assert.Equal((MessageInboxState.Succeeded, "OrderPlaced"), (billing!.State, billing.ShortTypeName));

        // Each of the three states holds one row; the counts are sorted by state so the check does
        // not depend on the store's order.
        Assert.Equal(new[] { MessageInboxState.Succeeded, MessageInboxState.Failed, MessageInboxState.NoHandler }
            .Select(state => new InboxStateCount(state, 1)), (await Admin(s => s.GetStateCountsAsync())).OrderBy(c => c.State));
        // Counting only Command rows leaves i3's single NoHandler row.
        Assert.Equal(new InboxStateCount(MessageInboxState.NoHandler, 1),
            Assert.Single(await Admin(s => s.GetStateCountsAsync(MessageKind.Command))));

        // Even a Succeeded row can be reset; it becomes Failed with a fixed message.
        Assert.True(await Admin(s => s.TryResetForRetryAsync(_id1, "billing")));
        billing = await Admin(s => s.FindAsync(_id1, "billing"));
        Assert.Equal((MessageInboxState.Failed, "Reset for manual retry"), (billing!.State, billing.ErrorMessage));

        // TryResetForRetryAsync returns false for an unknown id, while ResetForRetryAsync throws
        // InvalidOperationException for an existing id in a group it has no row for.
        Assert.False(await Admin(s => s.TryResetForRetryAsync(Guid.NewGuid())));
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            _fixture.InScopeAsync<IMessageInboxAdminStore>(s => s.ResetForRetryAsync(_id3, "nobody")));
    }
}
