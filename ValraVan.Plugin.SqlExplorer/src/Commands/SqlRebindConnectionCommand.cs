using ValraVan.Plugin.Abstractions;
using ValraVan.Plugin.Abstractions.Dispatch;

namespace ValraVan.Plugin.SqlExplorer.Commands;

/// <summary>
/// Parsed SQL sys.sql_rebind_connection command. It moves an alias to
/// another bridge, or unbinds it when no bridge is given.
/// </summary>
public sealed class SqlRebindConnectionCommand : IPluginCommand
{
    public string PluginName => "sql-explorer";
    public string OperationName => "rebind_connection";

    /// <summary>
    /// Required; the resolver throws when "connection" is missing, whatever the bridge value.
    /// </summary>
    public required string Connection { get; init; }
    /// <summary>Null unbinds; else the bridge id to move to.</summary>
    public string? BridgeId { get; init; }

    public required ScopeContext Context { get; init; }

    /// <summary>
    /// Stays false until a handler inside this assembly reports the rebind.
    /// </summary>
    public bool Success { get; internal set; }
}
