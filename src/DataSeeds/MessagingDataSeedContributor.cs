/*
 * Applies any pending EF Core migrations for the messaging DbContext when data seeding runs, and
 * seeds no rows itself. SeedAsync asks the database which migrations are pending and calls
 * MigrateAsync only when at least one exists, logging the count and the outcome. Any failure is
 * logged and rethrown, so the seeding caller still sees it.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Fake.Data.Seeding;
using Fake.DependencyInjection;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Fake.Messaging.EntityFrameworkCore.DataSeeds;

/// <summary>
/// 消息总线数据种子贡献器（用于应用数据库迁移）
/// </summary>
public class MessagingDataSeedContributor : IDataSeedContributor, ITransientDependency
{
    private readonly MessagingDbContext _dbContext;
    private readonly ILogger<MessagingDataSeedContributor> _logger;

    public MessagingDataSeedContributor(
        MessagingDbContext dbContext,
        ILogger<MessagingDataSeedContributor> logger)
    {
        _dbContext = dbContext;
        _logger = logger;
    }

    public async Task SeedAsync()
    {
        try
        {
            _logger.LogInformation("开始初始化 Messaging 数据库...");

            // 应用迁移
            var pendingMigrations = (await _dbContext.Database.GetPendingMigrationsAsync()).ToList();
            if (pendingMigrations.Count > 0)
            {
                _logger.LogInformation("发现 {Count} 个待应用的迁移", pendingMigrations.Count);
                await _dbContext.Database.MigrateAsync();
                _logger.LogInformation("Messaging 迁移应用成功");
            }
            else
            {
                _logger.LogInformation("Messaging 没有待应用的迁移");
            }

            _logger.LogInformation("Messaging 数据库初始化完成");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Messaging 数据库初始化失败");
            // A bare throw keeps the original stack trace, unlike throw ex.
            throw;
        }
    }
}
