using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;

namespace ValraVan.CollectiveOps.Infrastructure.Postgres;

/// <summary>
/// Design-time factory for generating and applying migrations from this package without
/// a running host. The connection string below is a placeholder used only at design time;
/// the real connection string is supplied at runtime by the host.
/// </summary>
public sealed class CollectiveOpsDbContextDesignTimeFactory : IDesignTimeDbContextFactory<CollectiveOpsDbContext>
{
    /// <inheritdoc />
    public CollectiveOpsDbContext CreateDbContext(string[] args)
    {
        DbContextOptionsBuilder<CollectiveOpsDbContext> optionsBuilder = new();
        // Building the model for migrations needs the provider but no connection. Commands that do
        // open one, such as applying migrations, target this string.
        optionsBuilder.UseNpgsql("Host=localhost;Database=design_time_only;Username=design;Password=design");

        return new CollectiveOpsDbContext(optionsBuilder.Options);
    }
}
