using System.Text.Json;
using ValraVan.Plugin.Abstractions;
using ValraVan.Plugin.Abstractions.Dispatch;

namespace ValraVan.Plugin.SqlExplorer.Commands;

/// <summary>
/// Parsed SQL sys.sql_query command. Sql is the statement to run. Params is
/// the optional named-value bag.
/// </summary>
public sealed class SqlQueryCommand : IPluginCommand
{
    public string PluginName => "sql-explorer";
    public string OperationName => "query";

    public required string Connection { get; init; }
    public required string Sql { get; init; }
    /// <summary>
    /// Holds a default JsonElement, with ValueKind Undefined, when "params" is absent; check for
    /// that before reading it.
    /// </summary>
    public JsonElement Params { get; init; }
    /// <summary>Client's row cap (0 = unlimited); the handler clamps to its own bounds.</summary>
    public int MaxRows { get; init; }

    public required ScopeContext Context { get; init; }

    public SqlCollectionResponse? Response { get; set; }
}
