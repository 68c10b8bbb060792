using ValraVan.Plugin.Abstractions;
using ValraVan.Plugin.Abstractions.Dispatch;

namespace ValraVan.Plugin.SqlExplorer.Commands;

/// <summary>
/// Parsed SQL sys.sql_add_connection command. `Provider` defaults to
/// "Postgres". `Reachability == "edge"` marks an edge connection.
/// `BridgeId` pins it to a specific bridge. `AllowLoopback` acknowledges a
/// loopback endpoint. `Context` is the session the entry is created in.
/// </summary>
public sealed class SqlAddConnectionCommand : IPluginCommand
{
    public string PluginName => "sql-explorer";
    public string OperationName => "add_connection";

    public required string Connection { get; init; }
    /// <summary>
    /// This default applies only when built directly; the resolver also falls back to "Postgres"
    /// for an absent or JSON-null provider.
    /// </summary>
    public string Provider { get; init; } = "Postgres";
    public string? ConnectionString { get; init; }
    /// "server" (default) | "edge".
    public string Reachability { get; init; } = "server";
    public string? BridgeId { get; init; }
    public bool AllowLoopback { get; init; }
    /// <summary>
    /// Compared ignoring case, though the resolver only ever writes lowercase "edge" or "server".
    /// </summary>
    public bool IsEdge => string.Equals(Reachability, "edge", StringComparison.OrdinalIgnoreCase);

    public required ScopeContext Context { get; init; }

    /// <summary>
    /// Settable only inside this assembly, so handlers there report the outcome.
    /// </summary>
    public bool Success { get; internal set; }
}
