using Microsoft.EntityFrameworkCore;

namespace Dispatch.IO.Outbox.EfCore;

/// <summary>
/// EF Core <see cref="DbContext"/> for the outbox pattern.
/// Exposes a single <see cref="DbSet{TEntity}"/> mapped to the <c>OutboxEntries</c> table.
/// </summary>
public class OutboxDbContext : DbContext
{
    private readonly string _tableName;

    /// <summary>
    /// Initialises the context with the specified options and the default table name "OutboxEntries".
    /// </summary>
    /// <param name="options">EF Core context options (connection string, provider, etc.).</param>
    public OutboxDbContext(DbContextOptions<OutboxDbContext> options)
        : this(options, "OutboxEntries")
    {
    }

    /// <summary>
    /// Internal constructor that allows specifying a custom table name.
    /// </summary>
    /// <param name="options">EF Core context options.</param>
    /// <param name="tableName">Physical table name override.</param>
    internal OutboxDbContext(DbContextOptions<OutboxDbContext> options, string tableName)
        : base(options)
    {
        // The model is built from this name, so contexts with different table names must not share
        // one cached EF Core model.
        _tableName = tableName;
    }

    /// <summary>Gets the <see cref="OutboxEntry"/> entity set.</summary>
    public DbSet<OutboxEntry> OutboxEntries => Set<OutboxEntry>();

    /// <summary>The resolved table name.</summary>
    internal string TableName => _tableName;

    /// <inheritdoc />
    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        // Configuration is applied once per model build; the table name is fixed for the context's
        // lifetime.
        ArgumentNullException.ThrowIfNull(modelBuilder);
        // The configuration object receives the table name so the mapping can follow the override
        // instead of the default.
        modelBuilder.ApplyConfiguration(new OutboxEntityConfiguration(_tableName));
    }
}
