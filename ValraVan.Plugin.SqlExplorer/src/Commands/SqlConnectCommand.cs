/*
 * Carries the alias and an optional connection string for a connect request, with a settable
 * Response that starts null.
 */
using ValraVan.Plugin.Abstractions;
using ValraVan.Plugin.Abstractions.Dispatch;

namespace ValraVan.Plugin.SqlExplorer.Commands;

/// <summary>
/// Parsed SQL sys.sql_connect command.
/// </summary>
public sealed class SqlConnectCommand : IPluginCommand
{
    public string PluginName => "sql-explorer";
    public string OperationName => "connect";

    public required string Connection { get; init; }
    /// <summary>
    /// Null when the request has no connectionString field.
    /// </summary>
    public string? ConnectionString { get; init; }

    public required ScopeContext Context { get; init; }

    public SqlConnectResponse? Response { get; set; }
}
