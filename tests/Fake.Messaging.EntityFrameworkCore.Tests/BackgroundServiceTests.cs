using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Xunit;

namespace Fake.Messaging.EntityFrameworkCore.Tests;

public class BackgroundServiceTests : IClassFixture<MessagingFixture>
{
    private readonly MessagingFixture _fixture;

    public BackgroundServiceTests(MessagingFixture fixture)
    {
        _fixture = fixture;
    }

    private static T HostedService<T>(IServiceProvider services) =>
        services.GetServices<IHostedService>().OfType<T>().Single();

    private static async Task WaitUntilAsync(Func<Task<bool>> condition)
    {
        for (var i = 0; i < 100 && !await condition(); i++)
        {
            await Task.Delay(100);
        }
    }

    [Fact]
    public async Task Outbox_scan_sends_a_waiting_row_by_itself_and_bad_options_stop_it()
    {
        await using var services = _fixture.BuildServices(o =>
        {
            o.OutboxStartupDelay = TimeSpan.Zero;
            o.OutboxScanInterval = TimeSpan.FromMilliseconds(100);
        });
        var envelope = new MessageEnvelope { MessageId = Guid.NewGuid(), Destination = "orders", Body = "{}" };
        await using (var scope = services.CreateAsyncScope())
        {
            await scope.ServiceProvider.GetRequiredService<IMessageOutbox>().EnqueueAsync(envelope);
        }

        var scan = HostedService<OutboxDispatcherBackgroundService>(services);
        await scan.StartAsync(CancellationToken.None);
        await WaitUntilAsync(() => Task.FromResult(_fixture.Transport.Published.Any(e => e.MessageId == envelope.MessageId)));
        await scan.StopAsync(CancellationToken.None);
        Assert.Single(_fixture.Transport.Published, e => e.MessageId == envelope.MessageId);

        await using var badServices = _fixture.BuildServices(o => o.OutboxScanInterval = TimeSpan.Zero);
        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            HostedService<OutboxDispatcherBackgroundService>(badServices).StartAsync(CancellationToken.None));
        Assert.Contains(nameof(MessagingOptions.OutboxScanInterval), ex.Message);
    }
}
