/*
 * Checks the outbox admin store against three rows inserted fresh before each test after
 * msg_outbox is cleared. r1 is an old Waiting event, r2 a Failed command sent once, and r3 a new
 * Waiting event whose type name contains r1's short name. Each row gets a new id mapped to a short
 * name, so query results compare as strings such as "r3,r2,r1". The tests cover each filter,
 * paging and its limits, lookup, per-state counts and reset.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Fake.Messaging.Admin;
using Xunit;

namespace Fake.Messaging.EntityFrameworkCore.Tests;

public class OutboxAdminTests : IClassFixture<MessagingFixture>, IAsyncLifetime
{
    private static readonly DateTime Old = new(2024, 1, 1, 0, 0, 0, DateTimeKind.Utc);
    private readonly MessagingFixture _fixture;
    /// <summary>
    /// Ids are random per test instance, so this map is the only way back from a result row to its
    /// name.
    /// </summary>
    private readonly Dictionary<Guid, string> _names = new();

    public OutboxAdminTests(MessagingFixture fixture)
    {
        _fixture = fixture;
    }

    public async Task InitializeAsync()
    {
        await _fixture.SqlAsync("DELETE FROM msg_outbox");
        await InsertAsync("r1", MessageKind.Event, "Shop.OrderPlaced", "tx-alpha", "apple", MessageOutboxState.Waiting, 0, Old);
        await InsertAsync("r2", MessageKind.Command, "Shop.ShipOrder", "tx-beta", "pear", MessageOutboxState.Failed, 1, DateTime.UtcNow.AddMinutes(-1));
        // "OrderPlaced" later matches r1 but not this "Shop.XOrderPlaced" row, so the type filter
        // is not a plain substring match; the full name selects r3.
        await InsertAsync("r3", MessageKind.Event, "Shop.XOrderPlaced", "", "{}", MessageOutboxState.Waiting, 0, DateTime.UtcNow);
    }

    public Task DisposeAsync() => Task.CompletedTask;

    private Task InsertAsync(string name, MessageKind kind, string type, string tx, string body,
        MessageOutboxState state, int timesSent, DateTime created)
    {
        var id = Guid.NewGuid();
        _names[id] = name;
        return _fixture.InsertAsync("msg_outbox", new
        {
            MessageId = id, Destination = (kind == MessageKind.Event ? "eventbus:" : "commandbus:") + type,
            Kind = (int)kind, Body = body, TypeName = type, TransactionId = tx, HeadersJson = "{}",
            State = (int)state, TimesSent = timesSent, CreationTime = created, LastError = "nope"
        });
    }

    /// <summary>
    /// Single throws if no row with that name was inserted in this instance.
    /// </summary>
    private Guid Id(string name) => _names.Single(p => p.Value == name).Key;

    private Task<T> Admin<T>(Func<IMessageOutboxAdminStore, Task<T>> call) => _fixture.InScopeAsync(call);

    private async Task<string> Query(MessageOutboxQueryRequest request) =>
        string.Join(",", (await Admin(s => s.QueryAsync(request))).Items.Select(d => _names[d.MessageId]));

    [Fact]
    public async Task Query_filters_and_pages_newest_first()
    {
        Assert.Equal("r3,r2,r1", await Query(new()));
        Assert.Equal("r2", await Query(new() { Kind = MessageKind.Command }));
        Assert.Equal("r2", await Query(new() { State = MessageOutboxState.Failed }));
        Assert.Equal("r3", await Query(new() { MessageId = Id("r3") }));
        // The destination filter trims spaces and matches part of the value: "bus:Shop.Ship" lies
        // inside "commandbus:Shop.ShipOrder".
        Assert.Equal("r2", await Query(new() { Destination = " bus:Shop.Ship " }));
        Assert.Equal("r1", await Query(new() { TypeName = "OrderPlaced" }));
        Assert.Equal("r3", await Query(new() { TypeName = "Shop.XOrderPlaced" }));
        // "alpha" matches part of "tx-alpha".
        Assert.Equal("r1", await Query(new() { TransactionId = "alpha" }));
        Assert.Equal("r2", await Query(new() { Content = "pear" }));
        Assert.Equal("r1", await Query(new() { Keyword = Id("r1").ToString() }));
        // Keyword also matches a leading part of the id text, here its first 13 characters.
        Assert.Equal("r3", await Query(new() { Keyword = Id("r3").ToString()[..13] }));
        Assert.Equal("r3,r2", await Query(new() { From = Old.AddDays(1) }));
        Assert.Equal("r1", await Query(new() { To = Old.AddDays(1).ToLocalTime() }));
        // MinTimesSent and MaxTimesSent are inclusive: 1 selects r2, and 0 selects both unsent
        // rows.
        Assert.Equal("r2", await Query(new() { MinTimesSent = 1 }));
        Assert.Equal("r3,r1", await Query(new() { MaxTimesSent = 0 }));

        var page = await Admin(s => s.QueryAsync(new() { PageIndex = 2, PageSize = 2 }));
        Assert.Equal((3, "r1"), (page.TotalCount, _names[Assert.Single(page.Items).MessageId]));
        // Out-of-range paging is clamped: page 0 becomes 1 and a page size of 1000 becomes 200,
        // which still holds all three rows.
        var clamped = await Admin(s => s.QueryAsync(new() { PageIndex = 0, PageSize = 1000 }));
        Assert.Equal((1, 200, 3), (clamped.PageIndex, clamped.PageSize, clamped.Items.Count));
    }

    [Fact]
    public async Task Find_state_counts_and_reset_for_retry()
    {
        var found = await Admin(s => s.FindAsync(Id("r2")));
        // ShortTypeName of "Shop.ShipOrder" is "ShipOrder"; Destination and LastError come back as
        // stored.
        Assert.Equal(("ShipOrder", "commandbus:Shop.ShipOrder", "nope"), (found!.ShortTypeName, found.Destination, found.LastError));
        Assert.Null(await Admin(s => s.FindAsync(Guid.NewGuid())));

        // Only states that have rows are counted; Succeeded is absent rather than listed as zero.
        Assert.Equal(new[] { new OutboxStateCount(MessageOutboxState.Waiting, 2), new OutboxStateCount(MessageOutboxState.Failed, 1) },
            (await Admin(s => s.GetStateCountsAsync())).OrderBy(c => c.State));
        Assert.Equal(new OutboxStateCount(MessageOutboxState.Failed, 1),
            Assert.Single(await Admin(s => s.GetStateCountsAsync(MessageKind.Command))));

        await _fixture.InScopeAsync<IMessageOutboxAdminStore>(s => s.ResetForRetryAsync(Id("r2")));
        var reset = await Admin(s => s.FindAsync(Id("r2")));
        // Reset puts the row back to Waiting and clears LastError, but keeps TimesSent at 1.
        Assert.Equal((MessageOutboxState.Waiting, null, 1), (reset!.State, reset.LastError, reset.TimesSent));
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            _fixture.InScopeAsync<IMessageOutboxAdminStore>(s => s.ResetForRetryAsync(Guid.NewGuid())));
    }
}
