using ValraVan.Plugin.Abstractions;
using ValraVan.Plugin.Abstractions.Dispatch;

namespace ValraVan.Plugin.SqlExplorer.Commands;

/// <summary>
/// Parsed SQL sys.sql_connection_stats command. It returns usage counters
/// for the calling plugin's connection entries.
/// </summary>
public sealed class SqlConnectionStatsCommand : IPluginCommand
{
    public string PluginName => "sql-explorer";
    public string OperationName => "connection_stats";

    /// <summary>
    /// The only input, so the counters reported depend solely on this scope.
    /// </summary>
    public required ScopeContext Context { get; init; }

    /// <summary>
    /// Null until a handler fills it; being a JsonDocument, it needs disposing after use.
    /// </summary>
    public System.Text.Json.JsonDocument? Response { get; internal set; }
}
