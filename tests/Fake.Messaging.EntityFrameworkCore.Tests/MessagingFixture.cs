/*
 * Gives each test class its own MySQL database, named with a random suffix, created in
 * InitializeAsync and dropped in DisposeAsync. BuildServices registers the messaging module, the
 * DbContext bound to that database and the physical transports the way an application does. Tests
 * can therefore build extra providers with changed options that still share the database and, by
 * default, the one in-memory Transport. InitializeAsync must finish before Services,
 * ConnectionString or any helper is used, because they all depend on the created database.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Fake.Data.Seeding;
using Fake.Modularity;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using MySqlConnector;
using Xunit;

namespace Fake.Messaging.EntityFrameworkCore.Tests;

/// <summary>A database per test class, dropped at the end; services built as a host builds them.</summary>
public class MessagingFixture : IAsyncLifetime
{
    /// <summary>
    /// The environment variable overrides the local default; this connection names no database, so
    /// it can create and drop one.
    /// </summary>
    private static readonly string ServerConnectionString =
        Environment.GetEnvironmentVariable("MESSAGING_TEST_CONNECTION") ??
        "Server=localhost;User=messaging;Password=messaging;AllowUserVariables=True";

    /// <summary>
    /// The "N" format gives 32 hex digits with no hyphens, which keeps the name valid inside
    /// backticks.
    /// </summary>
    private readonly string _database = "msgtest_" + Guid.NewGuid().ToString("N");
    private ServerVersion _serverVersion = null!;

    public string ConnectionString { get; private set; } = null!;

    public InMemoryMessageTransport Transport { get; } = new();

    public ServiceProvider Services { get; private set; } = null!;

    protected virtual bool Migrate => true;

    public async Task InitializeAsync()
    {
        await ExecuteOnServerAsync($"CREATE DATABASE `{_database}`");
        ConnectionString = new MySqlConnectionStringBuilder(ServerConnectionString) { Database = _database }
            .ConnectionString;
        // AutoDetect opens a connection, which is why the database is created first.
        _serverVersion = ServerVersion.AutoDetect(ConnectionString);
        Services = BuildServices();
        // When Migrate is true the data seed contributors run once through the shared provider;
        // EmptyDatabaseFixture turns this off.
        if (Migrate)
        {
            await SeedAsync();
        }
    }

    public async Task DisposeAsync()
    {
        // The provider is disposed before the database it connects to is dropped.
        await Services.DisposeAsync();
        await ExecuteOnServerAsync($"DROP DATABASE IF EXISTS `{_database}`");
    }

    /// <summary>
    /// Each call returns a new provider that the caller must dispose; option changes apply only to
    /// it.
    /// </summary>
    public ServiceProvider BuildServices(Action<MessagingOptions>? configure = null,
        IPhysicalMessageTransport[]? transports = null)
    {
        var configuration = new ConfigurationBuilder()
            .AddInMemoryCollection(new Dictionary<string, string?> { ["ConnectionStrings:Messaging"] = ConnectionString })
            .Build();
        var services = new ServiceCollection();
        services.AddLogging();
        services.AddModule<FakeMessagingEntityFrameworkCoreModule>();
        services.AddMessagingDbContext(configuration, (o, cs) => o.UseMySql(cs, _serverVersion));
        services.Configure(configure ?? (_ => { }));
        // An empty array registers no transport at all, which OutboxTests uses to make a send
        // fail.
        foreach (var transport in transports ?? [Transport])
        {
            services.AddSingleton(transport);
        }

        return services.BuildServiceProvider();
    }

    public async Task SeedAsync()
    {
        await using var scope = Services.CreateAsyncScope();
        foreach (var contributor in scope.ServiceProvider.GetServices<IDataSeedContributor>())
        {
            await contributor.SeedAsync();
        }
    }

    /// <summary>Calls a service of a scope of its own, as each caller has.</summary>
    public async Task<T> InScopeAsync<TService, T>(Func<TService, Task<T>> call, IServiceProvider? services = null)
        where TService : notnull
    {
        // Uses the fixture's provider unless another is given.
        await using var scope = (services ?? Services).CreateAsyncScope();
        return await call(scope.ServiceProvider.GetRequiredService<TService>());
    }

    public Task InScopeAsync<TService>(Func<TService, Task> call) where TService : notnull =>
        InScopeAsync<TService, int>(async s => { await call(s); return 0; });

    public Task<MessageOutboxRecord> FindOutboxAsync(Guid id) =>
        InScopeAsync<IMessageOutboxStore, MessageOutboxRecord>(s => s.FindAsync(id));

    public bool Sent(Guid id) => Transport.Published.Any(e => e.MessageId == id);

    /// <summary>Inserts a row (property: column), each value a parameter.</summary>
    public Task InsertAsync(string table, object row)
    {
        // Column names come from the row object's property names, and each {i} placeholder is
        // paired with the value at the same index.
        var properties = row.GetType().GetProperties();
        return SqlAsync(
            $"INSERT INTO `{table}` ({string.Join(", ", properties.Select(p => p.Name))}) " +
            $"VALUES ({string.Join(", ", properties.Select((_, i) => "{" + i + "}"))})",
            properties.Select(p => p.GetValue(row) is Guid id ? id.ToString() : p.GetValue(row)!).ToArray());
    }

    /// <summary>{0}, {1}… become parameters.</summary>
    public async Task<int> SqlAsync(string sql, params object[] parameters)
    {
        await using var scope = Services.CreateAsyncScope();
        var db = scope.ServiceProvider.GetRequiredService<MessagingDbContext>();
        // ExecuteSqlRawAsync turns {0}, {1}… into database parameters and returns the affected row
        // count.
        return await db.Database.ExecuteSqlRawAsync(sql, parameters);
    }

    private static async Task ExecuteOnServerAsync(string sql)
    {
        // Uses the server connection string, not ConnectionString, because the database does not
        // exist yet or is being dropped.
        await using var connection = new MySqlConnection(ServerConnectionString);
        await connection.OpenAsync();
        await using var command = new MySqlCommand(sql, connection);
        await command.ExecuteNonQueryAsync();
    }
}

public class EmptyDatabaseFixture : MessagingFixture
{
    /// <summary>
    /// Used by ModuleTests, which only resolves registrations and reads connection strings.
    /// </summary>
    protected override bool Migrate => false;
}
