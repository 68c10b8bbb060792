using ValraVan.Plugin.Abstractions;
using ValraVan.Plugin.Abstractions.Dispatch;

namespace ValraVan.Plugin.SqlExplorer.Commands;

/// <summary>
/// Parsed SQL sys.sql_update_connection command. It re-targets an existing
/// alias to a new connection string. `Provider` is null when not given.
/// `AllowLoopback` is null when the flag is absent.
/// </summary>
public sealed class SqlUpdateConnectionCommand : IPluginCommand
{
    public string PluginName => "sql-explorer";
    public string OperationName => "update_connection";

    public required string Connection { get; init; }
    /// <summary>
    /// Required; a missing "connectionString" makes the resolver throw instead of keeping the old
    /// one.
    /// </summary>
    public required string ConnectionString { get; init; }
    public string? Provider { get; init; }
    /// <summary>
    /// Null means the flag was absent; any present but unparsable value is false, not null.
    /// </summary>
    public bool? AllowLoopback { get; init; }

    public required ScopeContext Context { get; init; }

    /// <summary>
    /// Stays false until a handler inside this assembly sets it.
    /// </summary>
    public bool Success { get; internal set; }
}
