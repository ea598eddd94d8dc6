/*
 * Checks what the messaging module registers, against a database that was never seeded, and how
 * AddMessagingDbContext picks a connection string from configuration. The second test captures the
 * string passed to the options callback instead of connecting anywhere.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Fake.Data.Seeding;
using Fake.Messaging.Admin;
using Fake.Messaging.EntityFrameworkCore.DataSeeds;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Xunit;

namespace Fake.Messaging.EntityFrameworkCore.Tests;

public class ModuleTests : IClassFixture<EmptyDatabaseFixture>
{
    private readonly EmptyDatabaseFixture _fixture;

    public ModuleTests(EmptyDatabaseFixture fixture)
    {
        _fixture = fixture;
    }

    [Fact]
    public void Every_registered_service_resolves_to_the_module_class()
    {
        using var scope = _fixture.Services.CreateScope();
        var sp = scope.ServiceProvider;

        Assert.IsType<MessageOutboxStore>(sp.GetRequiredService<IMessageOutboxStore>());
        // Outbox store and outbox, like the inbox pair, resolve to the same implementation type;
        // only the dispatcher pair is checked to be one instance within the scope.
        Assert.IsType<MessageOutboxStore>(sp.GetRequiredService<IMessageOutbox>());
        Assert.IsType<MessageInboxStore>(sp.GetRequiredService<IMessageInboxStore>());
        Assert.IsType<MessageInboxStore>(sp.GetRequiredService<IMessageInbox>());
        Assert.IsType<ReliableMessagePublisher>(sp.GetRequiredService<IMessagePublisher>());
        Assert.IsType<MessageOutboxAdminStore>(sp.GetRequiredService<IMessageOutboxAdminStore>());
        Assert.IsType<MessageInboxAdminStore>(sp.GetRequiredService<IMessageInboxAdminStore>());
        Assert.Same(sp.GetRequiredService<OutboxDispatcher>(), sp.GetRequiredService<IMessageOutboxDispatcher>());
        // Compares hosted services in registration order: the outbox dispatcher first, then inbox
        // cleanup.
        Assert.Equal(
            new[] { typeof(OutboxDispatcherBackgroundService), typeof(MessagingInboxCleanupBackgroundService) },
            sp.GetServices<IHostedService>().Select(s => s.GetType()));
        Assert.IsType<MessagingDataSeedContributor>(Assert.Single(sp.GetServices<IDataSeedContributor>()));
    }

    [Fact]
    public void Connection_string_is_taken_by_the_callers_names_else_Messaging_then_Default()
    {
        // Caller names are tried in order and a whitespace-only value is skipped, so B wins over A
        // even though Messaging is set.
        Assert.Equal("b", Resolve(new() { ["A"] = " ", ["B"] = "b", ["Messaging"] = "m" }, "A", "B"));
        // When caller names are given and none is set, Messaging is skipped and Default is used.
        Assert.Equal("d", Resolve(new() { ["Messaging"] = "m", ["Default"] = "d" }, "A"));
        Assert.Equal("m", Resolve(new() { ["Messaging"] = "m", ["Default"] = "d" }));
        // An empty Messaging value falls through to Default.
        Assert.Equal("d", Resolve(new() { ["Messaging"] = "", ["Default"] = "d" }));

        // If none of the names is present, resolving throws.
        Assert.Throws<InvalidOperationException>(() => Resolve(new() { ["Other"] = "o" }));
    }

    private static string? Resolve(Dictionary<string, string?> connectionStrings, params string[] names)
    {
        var configuration = new ConfigurationBuilder()
            .AddInMemoryCollection(connectionStrings.ToDictionary(p => "ConnectionStrings:" + p.Key, p => p.Value))
            .Build();
        string? used = null;
        var services = new ServiceCollection()
            .AddMessagingDbContext(configuration, (_, cs) => used = cs, names)
            .BuildServiceProvider();
        // Resolving the options is what runs the callback; until then used stays null.
        services.GetRequiredService<DbContextOptions<MessagingDbContext>>();
        return used;
    }
}
