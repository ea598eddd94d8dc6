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

    private IUnitOfWorkManager Manager => _fixture.Services.GetRequiredService<IUnitOfWorkManager>();

    private IMessagePublisher Publisher(IServiceProvider? services = null) =>
        (services ?? _fixture.Services).GetRequiredService<IMessagePublisher>();

    private async Task<MessageOutboxRecord?> FindAsync(Guid messageId)
    {
        await using var scope = _fixture.Services.CreateAsyncScope();
        return await scope.ServiceProvider.GetRequiredService<IMessageOutboxStore>().FindAsync(messageId);
    }

    private bool Sent(Guid messageId) => _fixture.Transport.Published.Any(e => e.MessageId == messageId);

    private static async Task BeginTransactionAsync(IUnitOfWork uow) =>
        await UnitOfWorkSharedDb.BeginAsync(uow, uow.ServiceProvider.GetRequiredService<MessagingDbContext>());

    [Fact]
    public async Task Transactional_unit_of_work_writes_the_row_in_its_transaction_and_sends_it_after_completion()
    {
        var message = new Message(new OrderPlaced(7)) { Headers = new System.Collections.Generic.Dictionary<string, string> { ["tenant"] = "t1" } };
        using (var uow = Manager.Begin(isTransactional: true))
        {
            await BeginTransactionAsync(uow);
            await Publisher().PublishAsync(message);

            // Written, but not yet committed: another connection does not see it, nothing is sent.
            Assert.NotNull(await uow.ServiceProvider.GetRequiredService<IMessageOutboxStore>().FindAsync(message.MessageId));
            Assert.Null(await FindAsync(message.MessageId));
            Assert.False(Sent(message.MessageId));

            await uow.CompleteAsync();
        }

        var sent = Assert.Single(_fixture.Transport.Published, e => e.MessageId == message.MessageId);
        Assert.Equal(("eventbus:" + typeof(OrderPlaced).FullName, "{\"OrderId\":7}", "t1"),
            (sent.Destination, sent.Body, sent.Headers!["tenant"]));
        var row = await FindAsync(message.MessageId);
        Assert.Equal((MessageOutboxState.Succeeded, 1), (row!.State, row.TimesSent));
    }

    [Fact]
    public async Task Unit_of_work_disposed_without_completing_leaves_no_row_and_sends_nothing()
    {
        var message = new Message(new OrderPlaced(8));
        using (var uow = Manager.Begin(isTransactional: true))
        {
            await BeginTransactionAsync(uow);
            await Publisher().PublishAsync(message);
        }

        Assert.Null(await FindAsync(message.MessageId));
        Assert.False(Sent(message.MessageId));
    }

    [Fact]
    public async Task Message_published_before_the_transaction_is_saved_at_SaveChanges_and_is_an_error_without_one()
    {
        var message = new Message(new OrderPlaced(9), MessageKind.Command);
        using (var uow = Manager.Begin(isTransactional: true))
        {
            await Publisher().PublishAsync(message);
            await BeginTransactionAsync(uow);
            await uow.SaveChangesAsync();
            Assert.NotNull(await uow.ServiceProvider.GetRequiredService<IMessageOutboxStore>().FindAsync(message.MessageId));
            await uow.CompleteAsync();
        }

        Assert.Equal("commandbus:" + typeof(OrderPlaced).FullName,
            Assert.Single(_fixture.Transport.Published, e => e.MessageId == message.MessageId).Destination);

        using (var uow = Manager.Begin(isTransactional: true))
        {
            await Publisher().PublishAsync(new Message(new OrderPlaced(10)));
            await Assert.ThrowsAsync<InvalidOperationException>(() => uow.SaveChangesAsync());
        }
    }

    [Fact]
    public async Task Immediate_route_and_publishing_outside_a_transaction_go_straight_to_the_transport()
    {
        var immediate = new Message(new OrderPlaced(11)) { Immediate = true, Destination = "orders" };
        var noUnitOfWork = new Message(new OrderPlaced(12));
        var nonTransactional = new Message(new OrderPlaced(13));
        using (var uow = Manager.Begin(isTransactional: true))
        {
            await BeginTransactionAsync(uow);
            await Publisher().PublishAsync(immediate);
            Assert.Equal("orders", Assert.Single(_fixture.Transport.Published, e => e.MessageId == immediate.MessageId).Destination);
        }

        await Publisher().PublishAsync(noUnitOfWork);
        using (Manager.Begin(isTransactional: false))
        {
            await Publisher().PublishAsync(nonTransactional);
        }

        foreach (var message in new[] { immediate, noUnitOfWork, nonTransactional })
        {
            Assert.True(Sent(message.MessageId));
            Assert.Null(await FindAsync(message.MessageId));
        }
    }

    [Fact]
    public async Task No_transport_for_the_destination_or_a_blank_destination_is_an_error()
    {
        await using var services = _fixture.BuildServices(transports: []);
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            Publisher(services).PublishAsync(new Message(new OrderPlaced(14))));
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            Publisher(services).PublishAsync(new Message(new OrderPlaced(15)) { Destination = " " }));
    }
}
