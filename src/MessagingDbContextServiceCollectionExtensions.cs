/*
 * Registers MessagingDbContext as a scoped service after resolving its connection string from
 * configuration. The caller's callback receives the options and the resolved string and applies
 * the database provider. Registration fails at startup when no string can be found.
 */
using System;
using System.Collections.Generic;
using Fake.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace Fake.Messaging.EntityFrameworkCore;

/// <summary>
/// 在消息模块自带的 MessagingDbContext 上注册 Outbox/Inbox 的 EF 实现。
/// </summary>
public static class MessagingDbContextServiceCollectionExtensions
{
    /// <summary>
    /// 默认连接字符串名称。
    /// </summary>
    public const string DefaultConnectionStringName = "Messaging";

    /// <summary>
    /// 注册消息模块自己的 DbContext。
    /// </summary>
    public static IServiceCollection AddMessagingDbContext(
        this IServiceCollection services,
        IConfiguration configuration,
        Action<DbContextOptionsBuilder, string> configureProvider,
        params string[] connectionStringNames)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(configuration);
        ArgumentNullException.ThrowIfNull(configureProvider);

        // With no names given, Messaging is tried first, then Default.
        var names = connectionStringNames is { Length: > 0 }
            ? connectionStringNames
            : [DefaultConnectionStringName, "Default"];

        var connectionString = ResolveConnectionString(configuration, names);

        if (string.IsNullOrWhiteSpace(connectionString))
        {
            // The message lists every name tried, joined by arrows.
            throw new InvalidOperationException(
                $"MessagingDbContext connection string not found. Tried: {string.Join(" → ", names)}.");
        }

        services.AddDbContext<MessagingDbContext>(options => { configureProvider(options, connectionString); },
            ServiceLifetime.Scoped);

        return services;
    }

    /// <summary>
    /// The first non-blank named connection string wins. For example, names Orders and Messaging
    /// with only Messaging set return the Messaging value. If none match, ConnectionStrings:Default
    /// is read as a last resort, which matters when custom names leave out Default.
    /// </summary>
    private static string ResolveConnectionString(IConfiguration configuration, IReadOnlyList<string> names)
    {
        foreach (var name in names)
        {
            var s = configuration.GetConnectionString(name);
            if (!string.IsNullOrWhiteSpace(s))
            {
                return s;
            }
        }

        return configuration["ConnectionStrings:Default"];
    }
}
