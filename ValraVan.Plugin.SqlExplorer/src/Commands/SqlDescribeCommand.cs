using System.Text.Json;
using ValraVan.Plugin.Abstractions;
using ValraVan.Plugin.Abstractions.Dispatch;

namespace ValraVan.Plugin.SqlExplorer.Commands;

/// <summary>
/// Parsed SQL sys.sql_describe command. It describes one table. Table is
/// required. Schema and Database optionally qualify it.
/// </summary>
public sealed class SqlDescribeCommand : IPluginCommand
{
    public string PluginName => "sql-explorer";

    public string OperationName => "describe";

    public required string Connection { get; init; }

    /// <summary>
    /// Required; a missing "table" makes the resolver throw instead of describing every table.
    /// </summary>
    public required string Table { get; init; }

    public string? Schema { get; init; }

    /// <summary>
    /// Optional database qualifier; null when the "database" key is absent.
    /// </summary>
    public string? Database { get; init; }

    public required ScopeContext Context { get; init; }

    /// <summary>
    /// Null until a handler sets it; as a JsonDocument it must be disposed by its reader.
    /// </summary>
    public JsonDocument? Response { get; internal set; }
}
