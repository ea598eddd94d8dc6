/*
 * Exercises the inbox store's claim rules. TryBeginAsync claims a message for a consumer group,
 * and the Mark methods record the outcome that decides whether a later claim may go ahead. Each
 * call runs in its own DI scope, as separate consumers would. Begin can also target a provider
 * with changed options.
 */
using System;
using System.Threading.Tasks;
using Xunit;

namespace Fake.Messaging.EntityFrameworkCore.Tests;

public class InboxStoreTests : IClassFixture<MessagingFixture>
{
    private readonly MessagingFixture _fixture;

    public InboxStoreTests(MessagingFixture fixture)
    {
        _fixture = fixture;
    }

    /// <summary>
    /// A fresh message id per envelope keeps the tests apart, since this class never clears the
    /// shared table.
    /// </summary>
    private static MessageEnvelope Envelope(string typeName) =>
        new() { MessageId = Guid.NewGuid(), Destination = "eventbus:" + typeName, Body = "{}", TypeName = typeName };

    private Task<T> Inbox<T>(Func<IMessageInboxStore, Task<T>> call, IServiceProvider? services = null) =>
        _fixture.InScopeAsync(call, services);

    private Task Inbox(Func<IMessageInboxStore, Task> call) => _fixture.InScopeAsync(call);

    /// <summary>
    /// Defaults to group "g" and no force; force is passed straight to TryBeginAsync.
    /// </summary>
    private Task<bool> Begin(MessageEnvelope e, string group = "g", bool force = false, IServiceProvider? services = null) =>
        Inbox(s => s.TryBeginAsync(e.MessageId, group, e, force), services);

    [Fact]
    public async Task A_message_is_begun_once_per_group_and_never_again_once_succeeded()
    {
        var e = Envelope("Shop.OrderPlaced");
        // A second claim in the same group is refused while the first is still in progress, but
        // another group gets its own row for the same message.
        Assert.True(await Begin(e, "billing"));
        Assert.False(await Begin(e, "billing"));
        Assert.True(await Begin(e, "shipping"));

        await Inbox(s => s.MarkSucceededAsync(e.MessageId, "billing"));
        // Once the row is Succeeded, even a forced claim is refused.
        Assert.False(await Begin(e, "billing", force: true));

        var row = await Inbox(s => s.FindAsync(e.MessageId, "billing"));
        // The stored TypeName comes from the envelope given to the first claim.
        Assert.Equal((MessageInboxState.Succeeded, "Shop.OrderPlaced"), (row!.State, row.TypeName));
    }

    [Fact]
    public async Task Failed_NoHandler_forced_and_stale_Consuming_rows_are_reclaimed()
    {
        var failed = Envelope("Shop.A");
        var noHandler = Envelope("Shop.A");
        var consuming = Envelope("Shop.A");
        foreach (var e in new[] { failed, noHandler, consuming })
        {
            await Begin(e);
        }

        await Inbox(s => s.MarkFailedAsync(failed.MessageId, "g", "boom"));
        Assert.Equal("boom", (await Inbox(s => s.FindAsync(failed.MessageId, "g")))!.ErrorMessage);
        await Inbox(s => s.MarkNoHandlerAsync(noHandler.MessageId, "g"));
        Assert.Equal(MessageInboxState.NoHandler, (await Inbox(s => s.FindAsync(noHandler.MessageId, "g")))!.State);

        // Failed and NoHandler rows are claimed again without force; a fresh Consuming row needs
        // force.
        Assert.True(await Begin(failed));
        Assert.True(await Begin(noHandler));
        Assert.False(await Begin(consuming));
        Assert.True(await Begin(consuming, force: true));

        // Consuming for two minutes: stale for a type with a one-minute lock, not for the 5-minute default.
        var fast = Envelope("Shop.Fast");
        var slow = Envelope("Shop.Slow");
        // The per-type lock timeout is keyed by the envelope's TypeName, so only Shop.Fast gets
        // the one-minute value.
        await using var services = _fixture.BuildServices(o => o.ProcessingLockTimeouts["Shop.Fast"] = TimeSpan.FromMinutes(1));
        foreach (var e in new[] { fast, slow })
        {
            await Begin(e);
            // Backdating ProcessedTime by two minutes stands for a claim held that long; the id is
            // passed as a string, as InsertAsync does with Guid values.
            await _fixture.SqlAsync("UPDATE msg_inbox SET ProcessedTime = {0} WHERE MessageId = {1}",
                DateTime.UtcNow.AddMinutes(-2), e.MessageId.ToString());
        }

        // These claims go through the provider with the per-type option, while the earlier claims
        // used the shared one; both read the same database.
        Assert.True(await Begin(fast, services: services));
        Assert.False(await Begin(slow, services: services));
    }

    [Fact]
    public async Task Reset_for_retry_marks_the_row_Failed_and_an_unknown_row_throws()
    {
        var e = Envelope("Shop.A");
        await Begin(e);
        await Inbox(s => s.MarkSucceededAsync(e.MessageId, "g"));

        // A Succeeded row can be reset as well.
        await Inbox(s => s.ResetForRetryAsync(e.MessageId, "g"));

        var row = await Inbox(s => s.FindAsync(e.MessageId, "g"));
        Assert.Equal((MessageInboxState.Failed, "Reset for manual retry"), (row!.State, row.ErrorMessage));
        // An existing message id with an unknown group still throws.
        await Assert.ThrowsAsync<InvalidOperationException>(() => Inbox(s => s.ResetForRetryAsync(e.MessageId, "other")));
    }
}
