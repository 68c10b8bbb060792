/*
 * Builds a ValraVanDbContext for EF Core design-time tooling such as migrations. The PostgreSQL
 * connection string comes from the ValraVan_POSTGRES_CONNECTION environment variable, and
 * migrations are pointed at the Postgres assembly.
 */
using Microsoft.EntityFrameworkCore.Design;
using Microsoft.EntityFrameworkCore;
using Npgsql.EntityFrameworkCore.PostgreSQL.Infrastructure;
using ValraVan.Storage.Abstractions;
using ValraVan.Storage.EfCore.Extensions;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Npgsql;
using System.Data.Common;

namespace ValraVan.Storage.EfCore.Postgres
{
    public class DesignTimeDbContextFactory : IDesignTimeDbContextFactory<ValraVanDbContext>
    {
        public ValraVanDbContext CreateDbContext(string[] args)
        {
            var optionsBuilder = new DbContextOptionsBuilder<ValraVanDbContext>();

            // Throws when the variable is unset, so the tooling stops before any options are
            // built.
            var connectionString = Environment.GetEnvironmentVariable("ValraVan_POSTGRES_CONNECTION")
                ?? throw new InvalidOperationException("Connection string not found. Set ValraVan_POSTGRES_CONNECTION or configure ConnectionStrings:ValraVan in user-secrets.");

            optionsBuilder.UseNpgsql(connectionString, npgsqlOptions =>
            {
                // Uses the same assembly name as the string-based UsePostgres overloads, so
                // design-time and runtime agree on where migrations live.
                npgsqlOptions.MigrationsAssembly("ValraVan.Storage.EfCore.Postgres");
            });

            return new ValraVanDbContext(optionsBuilder.Options);
        }
    }
}
