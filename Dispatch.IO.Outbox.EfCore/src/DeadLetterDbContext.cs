using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Dispatch.IO.Outbox.EfCore;

/// <summary>
/// Minimal host-owned <see cref="DbContext"/> for the <see cref="DeadLetterEntry"/> table.
/// Hosts compose this context with their own entities/DbSets and apply
/// <see cref="DeadLetterEntityConfiguration"/> for the dead-letter entity, e.g.:
/// <code>
/// protected override void OnModelCreating(ModelBuilder modelBuilder)
/// {
///     modelBuilder.ApplyConfiguration(new DeadLetterEntityConfiguration());
/// }
/// </code>
/// </summary>
public class DeadLetterDbContext(DbContextOptions<DeadLetterDbContext> options) : DbContext(options)
{
    /// <summary>Dead-letter entries awaiting operator action.</summary>
    public DbSet<DeadLetterEntry> DeadLetterEntries => Set<DeadLetterEntry>();

    /// <inheritdoc />
    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        // Throws for a null builder before any configuration is applied.
        ArgumentNullException.ThrowIfNull(modelBuilder);

        // Hosts that compose their own context must apply this same configuration, or the entity
        // gets no table name, key or conversions.
        modelBuilder.ApplyConfiguration(new DeadLetterEntityConfiguration());
    }
}
