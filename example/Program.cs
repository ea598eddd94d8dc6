// The host's part: loads the messaging module, applies its migrations, publishes each argument
// through the outbox in one transactional unit of work and prints what the broker stand-in received.
using System;
using System.Threading.Tasks;
using Fake.Data.Seeding;
using Fake.Messaging;
using Fake.Messaging.Admin;
using Fake.Messaging.EntityFrameworkCore;
using Fake.Modularity;
using Fake.UnitOfWork;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

if (args.Length == 0)
{
    Console.Error.WriteLine("usage: dotnet run --project example -- <message> [<message> ...]");
    return 1;
}

// ContentRootPath is the build output folder, so appsettings files, and with them the connection
// string, are read from beside the built program rather than from the working directory.
var builder = Host.CreateApplicationBuilder(new HostApplicationBuilderSettings
{
    Args = args, ContentRootPath = AppContext.BaseDirectory
});
// Assigned by ??= on the first call of the options callback and reused after, so AutoDetect, which
// connects to the server to read its version, runs once per process.
ServerVersion? serverVersion = null;
// Held in a variable as well as registered, so the envelopes it received can be listed after the
// unit of work completes.
var transport = new InMemoryMessageTransport();
builder.Services.AddModule<FakeMessagingEntityFrameworkCoreModule>();
builder.Services.AddMessagingDbContext(builder.Configuration,
    (options, connectionString) => options.UseMySql(connectionString,
        serverVersion ??= ServerVersion.AutoDetect(connectionString)));
builder.Services.AddSingleton<IPhysicalMessageTransport>(transport);
builder.Services.Configure<MessagingOptions>(options =>
{
    // MessagingOptions.Validate accepts zero startup delays, but the scan interval must stay above
    // zero.
    options.OutboxStartupDelay = TimeSpan.Zero;
    options.OutboxScanInterval = TimeSpan.FromSeconds(2);
    options.InboxCleanupStartupDelay = TimeSpan.Zero;
});
using var host = builder.Build();

await using (var scope = host.Services.CreateAsyncScope())
{
    var creator = scope.ServiceProvider.GetRequiredService<MessagingDbContext>().GetService<IRelationalDatabaseCreator>();
    // CreateAsync makes an empty database without tables, so the schema has to come from a later
    // step.
    if (!await creator.ExistsAsync())
    {
        await creator.CreateAsync();
    }

    foreach (var contributor in scope.ServiceProvider.GetServices<IDataSeedContributor>())
    {
        await contributor.SeedAsync();
    }
}

await host.StartAsync();

using (var uow = host.Services.GetRequiredService<IUnitOfWorkManager>().Begin(isTransactional: true))
{
    // Started before the first publish, so every message in the loop is written while this
    // transaction is open.
    await UnitOfWorkSharedDb.BeginAsync(uow, uow.ServiceProvider.GetRequiredService<MessagingDbContext>());
    var publisher = uow.ServiceProvider.GetRequiredService<IMessagePublisher>();
    foreach (var text in args)
    {
        await publisher.PublishAsync(new Message(new TextMessage(text)));
    }

    await uow.CompleteAsync();
}

// Published copies the queue when read, so it lists only envelopes that reached the transport by
// this point.
foreach (var envelope in transport.Published)
{
    Console.WriteLine($"sent {envelope.Destination} {envelope.MessageId} {envelope.Body}");
}

await using (var scope = host.Services.CreateAsyncScope())
{
    var admin = scope.ServiceProvider.GetRequiredService<IMessageOutboxAdminStore>();
    foreach (var count in await admin.GetStateCountsAsync())
    {
        Console.WriteLine($"outbox {count.State}: {count.Count}");
    }
}

await host.StopAsync();
return 0;

/// <summary>
/// Body type of each message; as a top-level record it has no namespace, so its default route is
/// eventbus:TextMessage.
/// </summary>
public record TextMessage(string Text);
