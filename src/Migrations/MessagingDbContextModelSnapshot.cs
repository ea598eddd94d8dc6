/*
 * Snapshot EF Core compares against when it generates later migrations for the messaging context;
 * it declares no entities and sets only the ProductVersion annotation.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

namespace Fake.Messaging.EntityFrameworkCore.Migrations;

// Minimal, hand-authored snapshot.
[DbContext(typeof(MessagingDbContext))]
internal class MessagingDbContextModelSnapshot : ModelSnapshot
{
    protected override void BuildModel(ModelBuilder modelBuilder)
    {
        modelBuilder.HasAnnotation("ProductVersion", "8.0.0");
    }
}
