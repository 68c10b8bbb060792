using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Microsoft.EntityFrameworkCore.Metadata.Conventions;
using Microsoft.EntityFrameworkCore.Metadata.Conventions.Infrastructure;
using Microsoft.Extensions.DependencyInjection;

namespace ValraVan.Storage.EfCore.Sqlite;

/// <summary>
/// Teaches a SQLite context the PostgreSQL column-type idioms its model declares (<c>jsonb</c>,
/// <c>timestamptz</c>, <c>uuid</c>): each becomes the SQLite type that stores the same values, as
/// the SQLite migrations record them.
/// </summary>
public static class SqliteColumnTypeTranslation
{
    /// <summary>PostgreSQL column types and their SQLite equivalents; whole type, any case.</summary>
    public static readonly IReadOnlyDictionary<string, string> Equivalents =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["jsonb"] = "TEXT",
            ["json"] = "TEXT",
            ["timestamptz"] = "TEXT",
            ["timestamp with time zone"] = "TEXT",
            ["uuid"] = "TEXT",
        };

    /// <summary>Adds the translation to a context's options.</summary>
    public static DbContextOptionsBuilder UseSqliteColumnTypeTranslation(this DbContextOptionsBuilder builder)
    {
        ((IDbContextOptionsBuilderInfrastructure)builder).AddOrUpdateExtension(new Extension());
        return builder;
    }

    private sealed class Extension : IDbContextOptionsExtension
    {
        private DbContextOptionsExtensionInfo? _info;

        public DbContextOptionsExtensionInfo Info => _info ??= new ExtensionInfo(this);

        public void ApplyServices(IServiceCollection services) =>
            new EntityFrameworkServicesBuilder(services).TryAdd<IConventionSetPlugin, ConventionPlugin>();

        public void Validate(IDbContextOptions options)
        {
        }
    }

    private sealed class ExtensionInfo(IDbContextOptionsExtension extension) : DbContextOptionsExtensionInfo(extension)
    {
        public override bool IsDatabaseProvider => false;

        public override string LogFragment => "using SqliteColumnTypeTranslation ";

        public override int GetServiceProviderHashCode() => 0;

        public override bool ShouldUseSameServiceProvider(DbContextOptionsExtensionInfo other) => other is ExtensionInfo;

        public override void PopulateDebugInfo(IDictionary<string, string> debugInfo) =>
            debugInfo["SqliteColumnTypeTranslation"] = "1";
    }

    private sealed class ConventionPlugin : IConventionSetPlugin, IModelFinalizingConvention
    {
        public ConventionSet ModifyConventions(ConventionSet conventionSet)
        {
            conventionSet.ModelFinalizingConventions.Add(this);
            return conventionSet;
        }

        /// <summary>
        /// Runs after the context's own configuration, so HasColumnType values are seen; they are
        /// explicit, so they are overwritten through the mutable model.
        /// </summary>
        public void ProcessModelFinalizing(
            IConventionModelBuilder modelBuilder, IConventionContext<IConventionModelBuilder> context)
        {
            foreach (var property in modelBuilder.Metadata.GetEntityTypes().SelectMany(t => t.GetDeclaredProperties()))
            {
                if (property.GetColumnType() is { } type && Equivalents.TryGetValue(type, out var sqliteType))
                {
                    ((IMutableProperty)property).SetColumnType(sqliteType);
                }
            }
        }
    }
}
