using ValraVan.Plugin.Abstractions;
using ValraVan.Plugin.Abstractions.Dispatch;

namespace ValraVan.Plugin.SqlExplorer.Commands;

/// <summary>
/// Parsed SQL sys.sql_connections_list command. It lists the calling
/// plugin's connection entries.
/// </summary>
public sealed class SqlConnectionsListCommand : IPluginCommand
{
    public string PluginName => "sql-explorer";
    public string OperationName => "connections_list";

    /// <summary>
    /// Carries no other parameters; which entries are listed depends only on this scope.
    /// </summary>
    public required ScopeContext Context { get; init; }

    /// <summary>
    /// Null until a handler fills it; JsonDocument is IDisposable, so whoever reads it must dispose
    /// it.
    /// </summary>
    public System.Text.Json.JsonDocument? Response { get; internal set; }
}
