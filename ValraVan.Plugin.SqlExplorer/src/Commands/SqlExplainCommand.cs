using ValraVan.Plugin.Abstractions;
using ValraVan.Plugin.Abstractions.Dispatch;

namespace ValraVan.Plugin.SqlExplorer.Commands;

/// <summary>
/// Parsed SQL sys.sql_explain command. Sql is the statement whose plan is
/// requested. The plan comes back in the same collection response shape as
/// sys.sql_query.
/// </summary>
public sealed class SqlExplainCommand : IPluginCommand
{
    public string PluginName => "sql-explorer";

    public string OperationName => "explain";

    public required string Connection { get; init; }

    /// <summary>
    /// Required; the resolver throws when "sql" is missing, so there is never a plan request
    /// without a statement.
    /// </summary>
    public required string Sql { get; init; }

    public required ScopeContext Context { get; init; }

    /// <summary>
    /// Uses the same response type as the query result, so shared readers handle both.
    /// </summary>
    public SqlCollectionResponse? Response { get; internal set; }
}
