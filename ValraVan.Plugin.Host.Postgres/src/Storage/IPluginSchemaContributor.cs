using System.Data.Common;

namespace ValraVan.Storage.Abstractions;

/// <summary>
/// A plugin's own relational schema: extra privileged SQL run inside the provisioning bootstrap,
/// and migrations applied (search path = the plugin schema) after it. Matched to a plugin by the
/// normalized plugin key.
/// </summary>
public interface IPluginSchemaContributor
{
    /// <summary>Normalized plugin key (see <c>PluginRelationalNaming.NormalizeKey</c>).</summary>
    string PluginKey { get; }

    /// <summary>SQL appended to the bootstrap transaction, or null/empty for none.</summary>
    string? AdditionalPrivilegedSql(string schema, string database);

    /// <summary>Creates or upgrades the plugin's tables on an open privileged connection.</summary>
    Task ApplyMigrationsAsync(DbConnection connection, CancellationToken ct);
}
