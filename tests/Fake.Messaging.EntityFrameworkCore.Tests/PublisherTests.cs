/*
 * Tests where the publisher sends a message, using one MessagingFixture that all tests in the
 * class share. Inside a transactional unit of work, a message becomes an outbox row in that unit's
 * database transaction and reaches the fixture's transport only after CompleteAsync. Disposing the
 * unit without completing it leaves no row and sends nothing. Messages marked Immediate, and
 * messages published with no unit of work, go straight to the transport. The tests expect an error
 * when no transaction is open at save time, or when no transport exists.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Fake.UnitOfWork;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Fake.Messaging.EntityFrameworkCore.Tests;

public record OrderPlaced(int OrderId);

public class PublisherTests : IClassFixture<MessagingFixture>
{
    private readonly MessagingFixture _fixture;

    public PublisherTests(MessagingFixture fixture)
    {
        _fixture = fixture;
    }

    /// <summary>
    /// Begins a transactional unit of work from the fixture's root provider; its database
    /// transaction still has to be opened with BeginTransactionAsync.
    /// </summary>
    private IUnitOfWork BeginUnitOfWork() =>
        _fixture.Services.GetRequiredService<IUnitOfWorkManager>().Begin(isTransactional: true);

    /// <summary>
    /// Uses the root provider unless a separately built one is passed, as in the no-transport test.
    /// </summary>
    private Task PublishAsync(Message message, IServiceProvider? services = null) =>
        (services ?? _fixture.Services).GetRequiredService<IMessagePublisher>().PublishAsync(message);

    /// <summary>
    /// Reads through the store from the given provider; passing the unit of work's provider sees
    /// the uncommitted row in its transaction.
    /// </summary>
    private static Task<MessageOutboxRecord> FindAsync(IServiceProvider services, Guid id) =>
        services.GetRequiredService<IMessageOutboxStore>().FindAsync(id);

    /// <summary>
    /// Opens the transaction on the unit of work's scoped MessagingDbContext; outbox rows are only
    /// written once it exists.
    /// </summary>
    private static Task BeginTransactionAsync(IUnitOfWork uow) =>
        UnitOfWorkSharedDb.BeginAsync(uow, uow.ServiceProvider.GetRequiredService<MessagingDbContext>());

    [Fact]
    public async Task Transactional_unit_of_work_writes_the_row_in_its_transaction_and_sends_it_after_completion_only()
    {
        var message = new Message(new OrderPlaced(7));
        using (var uow = BeginUnitOfWork())
        {
            await BeginTransactionAsync(uow);
            await PublishAsync(message);

            // Written in the transaction: not seen from another connection, and not sent before completion.
            Assert.NotNull(await FindAsync(uow.ServiceProvider, message.MessageId));
            Assert.Null(await _fixture.FindOutboxAsync(message.MessageId));
            Assert.False(_fixture.Sent(message.MessageId));

            await uow.CompleteAsync();
        }

        // Sent exactly once, to "eventbus:" plus the event type's full name, with the record
        // serialized as JSON: OrderPlaced(7) gives {"OrderId":7}.
        var sent = Assert.Single(_fixture.Transport.Published, e => e.MessageId == message.MessageId);
        Assert.Equal(("eventbus:" + typeof(OrderPlaced).FullName, "{\"OrderId\":7}"), (sent.Destination, sent.Body));
        var row = await _fixture.FindOutboxAsync(message.MessageId);
        // The row stays after sending, marked Succeeded with TimesSent 1.
        Assert.Equal((MessageOutboxState.Succeeded, 1), (row.State, row.TimesSent));

        // Disposed without completing: no row, nothing sent.
        var rolledBack = new Message(new OrderPlaced(8));
        using (var uow = BeginUnitOfWork())
        {
            await BeginTransactionAsync(uow);
            await PublishAsync(rolledBack);
        }

        Assert.Null(await _fixture.FindOutboxAsync(rolledBack.MessageId));
        Assert.False(_fixture.Sent(rolledBack.MessageId));
    }

    [Fact]
    public async Task Message_published_before_the_transaction_is_saved_at_SaveChanges_and_is_an_error_without_one()
    {
        // Command kind routes to "commandbus:" instead of "eventbus:".
        var message = new Message(new OrderPlaced(9), MessageKind.Command);
        using (var uow = BeginUnitOfWork())
        {
            // Published before any transaction exists, so the row is held back until
            // SaveChangesAsync runs after BeginTransactionAsync.
            await PublishAsync(message);
            await BeginTransactionAsync(uow);
            await uow.SaveChangesAsync();
            Assert.NotNull(await FindAsync(uow.ServiceProvider, message.MessageId));
            await uow.CompleteAsync();
        }

        Assert.Equal("commandbus:" + typeof(OrderPlaced).FullName,
            Assert.Single(_fixture.Transport.Published, e => e.MessageId == message.MessageId).Destination);

        using (var uow = BeginUnitOfWork())
        {
            // No transaction was begun here, so saving the held-back row throws.
            await PublishAsync(new Message(new OrderPlaced(10)));
            await Assert.ThrowsAsync<InvalidOperationException>(() => uow.SaveChangesAsync());
        }
    }

    [Fact]
    public async Task Immediate_route_and_no_unit_of_work_go_straight_to_the_transport()
    {
        // Immediate skips the outbox, and the explicit Destination "orders" replaces the derived
        // one.
        var immediate = new Message(new OrderPlaced(11)) { Immediate = true, Destination = "orders" };
        using (var uow = BeginUnitOfWork())
        {
            await BeginTransactionAsync(uow);
            await PublishAsync(immediate);
            // Already sent while the unit of work is still open and not completed.
            Assert.Equal("orders", Assert.Single(_fixture.Transport.Published, e => e.MessageId == immediate.MessageId).Destination);
        }

        var noUnitOfWork = new Message(new OrderPlaced(12));
        await PublishAsync(noUnitOfWork);
        Assert.True(_fixture.Sent(noUnitOfWork.MessageId));
        // Neither path leaves an outbox row.
        Assert.Null(await _fixture.FindOutboxAsync(immediate.MessageId));
        Assert.Null(await _fixture.FindOutboxAsync(noUnitOfWork.MessageId));
    }

    [Fact]
    public async Task No_transport_for_the_destination_is_an_error()
    {
        // Builds a provider with an empty transport list and disposes it when the test ends.
        await using var services = _fixture.BuildServices(transports: []);
        await Assert.ThrowsAsync<InvalidOperationException>(() => PublishAsync(new Message(new OrderPlaced(14)), services));
    }
}
