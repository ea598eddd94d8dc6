// Stand-in for the host framework's EF Core integration: only what the messaging module uses.
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Fake.Modularity;
using Fake.UnitOfWork;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace Fake.EntityFrameworkCore
{
    /// <summary>
    /// Base DbContext of the framework; on save it stamps LastModificationTime (local time) on added
    /// and modified entities that have that property.
    /// </summary>
    public abstract class EfCoreDbContext<TDbContext> : DbContext where TDbContext : DbContext
    {
        protected EfCoreDbContext(DbContextOptions<TDbContext> options)
            : base(options)
        {
        }

        public override Task<int> SaveChangesAsync(bool acceptAllChangesOnSuccess,
            CancellationToken cancellationToken = default)
        {
            StampModificationTime();
            return base.SaveChangesAsync(acceptAllChangesOnSuccess, cancellationToken);
        }

        private void StampModificationTime()
        {
            var now = DateTime.Now;
            foreach (var entry in ChangeTracker.Entries()
                         .Where(e => e.State is EntityState.Added or EntityState.Modified))
            {
                if (entry.Metadata.FindProperty("LastModificationTime") != null)
                {
                    entry.Property("LastModificationTime").CurrentValue = now;
                }
            }
        }
    }

    public static class FakeDbProperties
    {
        public static string DbTablePrefix { get; set; } = string.Empty;

        public static string GetTableName(string name) => DbTablePrefix + name;
    }

    public class FakeEntityFrameworkCoreModule : FakeModule
    {
        public override void ConfigureServices(ServiceConfigurationContext context)
        {
            context.Services.TryAddSingleton<IUnitOfWorkManager, UnitOfWorkManager>();
        }
    }
}

namespace Fake.EntityFrameworkCore.Modeling
{
    public static class FakeEntityTypeBuilderExtensions
    {
        public static EntityTypeBuilder<TEntity> ToFakeTable<TEntity>(this EntityTypeBuilder<TEntity> builder,
            string name) where TEntity : class
        {
            return builder.ToTable(FakeDbProperties.GetTableName(name));
        }
    }
}
