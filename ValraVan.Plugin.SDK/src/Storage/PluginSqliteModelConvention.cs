using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Microsoft.EntityFrameworkCore.Metadata.Conventions;
using Microsoft.EntityFrameworkCore.Metadata.Conventions.Infrastructure;

namespace ValraVan.Plugin.SDK.Storage;

/// <summary>
/// Maps the PostgreSQL-specific column types in a plugin's model to types SQLite can store.
/// </summary>
public sealed class PluginSqliteModelConvention : IModelFinalizingConvention
{
    /// <summary>
    /// Keys match the whole declared type, ignoring case: "JSONB" maps, but "timestamp(3) with time
    /// zone" does not and stays as written.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> Equivalents =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            // PostgreSQL column types and the SQLite types that store the same values.
            ["jsonb"] = "TEXT",
            ["json"] = "TEXT",
            ["timestamptz"] = "TEXT",
            ["timestamp with time zone"] = "TEXT",
            ["bytea"] = "BLOB",
        };

    /// <summary>PostgreSQL system column types SQLite has no equivalent for.</summary>
    private static readonly HashSet<string> SystemColumnTypes = new(StringComparer.OrdinalIgnoreCase)
    {
        "xid",
    };

    /// <summary>
    /// Runs as the model is finalised, after the context's own configuration, so types set with
    /// HasColumnType are seen here.
    /// </summary>
    public void ProcessModelFinalizing(
        IConventionModelBuilder modelBuilder,
        IConventionContext<IConventionModelBuilder> context)
    {
        ArgumentNullException.ThrowIfNull(modelBuilder);

        foreach (var entityType in modelBuilder.Metadata.GetEntityTypes())
        {
            // Snapshot first: retyping mutates the properties being walked.
            foreach (var property in entityType.GetProperties().ToList())
            {
                var columnType = property.GetColumnType();

                // A property with no explicit column type keeps the provider's default mapping.
                if (string.IsNullOrEmpty(columnType))
                {
                    continue;
                }

                // Checked before the equivalents table, so an xid column always takes this branch.
                if (SystemColumnTypes.Contains(columnType))
                {
                    // SQLite has no xid: the column becomes a plain INTEGER that EF never
                    // generates, kept as the concurrency token the interceptor advances.
                    var mutable = (IMutableProperty)property;

                    mutable.SetColumnType("INTEGER");
                    // EF then sends the value in INSERT and UPDATE instead of expecting SQLite to
                    // produce it.
                    mutable.ValueGenerated = ValueGenerated.Never;
                    // Keeps the loaded value in the UPDATE's WHERE clause, which the interceptor's
                    // advance relies on.
                    mutable.IsConcurrencyToken = true;
                    continue;
                }

                if (Equivalents.TryGetValue(columnType, out var replacement))
                {
                    ((IMutableProperty)property).SetColumnType(replacement);
                }
            }
        }
    }
}
