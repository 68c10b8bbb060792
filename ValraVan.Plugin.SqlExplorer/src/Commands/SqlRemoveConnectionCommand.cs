using ValraVan.Plugin.Abstractions;
using ValraVan.Plugin.Abstractions.Dispatch;

namespace ValraVan.Plugin.SqlExplorer.Commands;

/// <summary>
/// Parsed SQL sys.sql_remove_connection command. It removes an alias from
/// the caller's connection entries.
/// </summary>
public sealed class SqlRemoveConnectionCommand : IPluginCommand
{
    public string PluginName => "sql-explorer";
    public string OperationName => "remove_connection";

    /// <summary>
    /// The alias to remove; the resolver throws if it is absent.
    /// </summary>
    public required string Connection { get; init; }

    public required ScopeContext Context { get; init; }

    /// <summary>
    /// Stays false until a handler inside this assembly sets it.
    /// </summary>
    public bool Success { get; internal set; }
}
