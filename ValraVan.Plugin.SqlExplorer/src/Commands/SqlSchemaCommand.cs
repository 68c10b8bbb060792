using ValraVan.Plugin.Abstractions;
using ValraVan.Plugin.Abstractions.Dispatch;

namespace ValraVan.Plugin.SqlExplorer.Commands;

/// <summary>
/// Parsed sql_schema command. It is the catalog introspection of column
/// structure. Table and Schema are optional filters.
/// </summary>
public sealed class SqlSchemaCommand : IPluginCommand
{
    public string PluginName => "sql-explorer";
    public string OperationName => "schema";

    public required string Connection { get; init; }
    /// <summary>
    /// Null when "table" is absent, so the result is not narrowed to one table.
    /// </summary>
    public string? Table { get; init; }
    public string? Schema { get; init; }

    public required ScopeContext Context { get; init; }

    /// <summary>
    /// Null until a handler inside this assembly sets it.
    /// </summary>
    public SqlCollectionResponse? Response { get; internal set; }
}
