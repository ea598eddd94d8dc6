/*
 * Defines the EF Core context holding only the messaging outbox and inbox tables and maps both
 * entities onto them. OnModelCreating applies the base configuration first, then the outbox and
 * inbox mappings. These set keys, required columns, length limits and indexes whose names are
 * built from the same table name as the mapping. The connection string name attribute uses the
 * same constant that registration tries first.
 */
using Fake.EntityFrameworkCore;
using Fake.EntityFrameworkCore.Modeling;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Fake.Messaging.EntityFrameworkCore;

/// <summary>
/// 消息模块专用的 EF Core DbContext。
/// 职责边界：只放 Outbox & Inbox（基础设施表），不放任何业务实体。
/// 通过 AddMessagingDbContext 注册。
/// 若业务模块需要自己的 DbContext，继续使用 EfCoreDbContext&lt;T&gt; 即可。
/// </summary>
[Fake.Data.ConnectionStringName(MessagingDbContextServiceCollectionExtensions.DefaultConnectionStringName)]
public class MessagingDbContext : EfCoreDbContext<MessagingDbContext>
{
    /// <summary>
    /// The outbox set read and written by MessageOutboxStore.
    /// </summary>
    public DbSet<MessageOutboxEntry> OutboxMessages { get; set; }
    public DbSet<MessageInboxEntry> InboxMessages { get; set; }

    public MessagingDbContext(DbContextOptions<MessagingDbContext> options)
        : base(options)
    {
    }

    protected override void OnModelCreating(ModelBuilder builder)
    {
        base.OnModelCreating(builder);
        builder.Entity<MessageOutboxEntry>(ConfigureOutbox);
        builder.Entity<MessageInboxEntry>(ConfigureInbox);
    }

    private static void ConfigureOutbox(EntityTypeBuilder<MessageOutboxEntry> builder)
    {
        builder.ToFakeTable("msg_outbox");
        // One row per message id, so saving a second row with the same id fails.
        builder.HasKey(e => e.MessageId);

        builder.Property(e => e.Destination).HasMaxLength(512).IsRequired();
        builder.Property(e => e.Kind).IsRequired();
        builder.Property(e => e.Body).HasMaxLength(-1).IsRequired();
        builder.Property(e => e.TypeName).HasMaxLength(512);
        // Required and capped at 64 characters. GetPendingByTransactionAsync filters on it, served
        // by the transaction id index below.
        builder.Property(e => e.TransactionId).HasMaxLength(64).IsRequired();
        builder.Property(e => e.HeadersJson).HasMaxLength(-1).IsRequired();
        builder.Property(e => e.State).IsRequired();
        builder.Property(e => e.TimesSent).IsRequired();
        builder.Property(e => e.CreationTime).IsRequired();
        builder.Property(e => e.LastError).HasMaxLength(-1);

        // Relay / 清理作业按 (State, CreationTime) 查；给默认库也要建索引。
        builder.HasIndex(e => new { e.State, e.CreationTime })
            .HasDatabaseName("ix_" + FakeDbProperties.GetTableName("msg_outbox") +
                             "_state_creation_time");

        builder.HasIndex(e => e.TransactionId)
            .HasDatabaseName("ix_" + FakeDbProperties.GetTableName("msg_outbox") +
                             "_transaction_id");

        builder.HasIndex(e => e.Kind)
            .HasDatabaseName("ix_" + FakeDbProperties.GetTableName("msg_outbox") +
                             "_kind");
    }

    private static void ConfigureInbox(EntityTypeBuilder<MessageInboxEntry> builder)
    {
        builder.ToFakeTable("msg_inbox");
        // Composite key: the same message can be recorded once per consumer group, so each group
        // keeps its own row for it.
        builder.HasKey(e => new { e.MessageId, e.ConsumerGroup });

        builder.Property(e => e.ConsumerGroup).HasMaxLength(256).IsRequired();
        builder.Property(e => e.Kind).IsRequired();
        builder.Property(e => e.Body).HasMaxLength(-1).IsRequired();
        builder.Property(e => e.TypeName).HasMaxLength(512);
        builder.Property(e => e.Destination).HasMaxLength(512);
        builder.Property(e => e.HeadersJson).HasMaxLength(-1).IsRequired();
        builder.Property(e => e.State).IsRequired();
        // Required and indexed below, so inbox rows can be queried by processing time.
        builder.Property(e => e.ProcessedTime).IsRequired();
        builder.Property(e => e.ErrorMessage).HasMaxLength(-1);

        builder.HasIndex(e => e.ProcessedTime)
            .HasDatabaseName("ix_" + FakeDbProperties.GetTableName("msg_inbox") +
                             "_processed_time");

        builder.HasIndex(e => e.Kind)
            .HasDatabaseName("ix_" + FakeDbProperties.GetTableName("msg_inbox") +
                             "_kind");
    }
}
