using System.Data.Common;

namespace ValraVan.Storage.Abstractions;

/// <summary>
/// Isolated relational schema for a plugin, derived from its home store provider (Postgres or SQLite).
/// </summary>
public interface IPluginRelationalStore
{
    string SchemaName { get; }
    PluginRelationalProvider Provider { get; }
    /// <summary>
    /// The connection belongs to the caller, who must dispose it.
    /// </summary>
    DbConnection CreateConnection();
}
