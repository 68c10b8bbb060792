using Microsoft.EntityFrameworkCore.Metadata.Conventions;
using Microsoft.EntityFrameworkCore.Metadata.Conventions.Infrastructure;

namespace ValraVan.Plugin.SDK.Storage;

/// <summary>
/// Adds <see cref="PluginSqliteModelConvention"/> to the conventions a plugin's SQLite context
/// builds its model with.
/// </summary>
public sealed class PluginSqliteConventionPlugin : IConventionSetPlugin
{
    public ConventionSet ModifyConventions(ConventionSet conventionSet)
    {
        ArgumentNullException.ThrowIfNull(conventionSet);
        // Appended, so it runs after the finalizing conventions already in the set.
        conventionSet.ModelFinalizingConventions.Add(new PluginSqliteModelConvention());
        return conventionSet;
    }
}
