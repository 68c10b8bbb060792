using System.Text.Json;
using ValraVan.Plugin.Abstractions;
using ValraVan.Plugin.Abstractions.Dispatch;

namespace ValraVan.Plugin.SqlExplorer.Commands;

/// <summary>
/// Parsed SQL sys.sql_bag_save command: stores a named query (or other database artifact) with its
/// purpose in the shared knowledge store. Params is a JSON array of parameters as text.
/// </summary>
public sealed class SqlBagSaveCommand : IPluginCommand
{
    public string PluginName => "sql-explorer";
    public string OperationName => "bag_save";

    public required string Name { get; init; }
    public required string Purpose { get; init; }
    public string? Sql { get; init; }

    /// <summary>The finding's free-text context (the "context" parameter), not the scope.</summary>
    public string? Context_ { get; init; }
    public string[]? Tags { get; init; }

    /// <summary>The connection the query was written for.</summary>
    public string? Connection { get; init; }
    public string? Params { get; init; }
    public string[]? Related { get; init; }

    public required ScopeContext Context { get; init; }

    /// <summary>The id the store gave the finding; null until handled.</summary>
    public string? SavedId { get; internal set; }
}

/// <summary>Parsed SQL sys.sql_bag_list command: recalls saved findings relevant to Query.</summary>
public sealed class SqlBagListCommand : IPluginCommand
{
    public string PluginName => "sql-explorer";
    public string OperationName => "bag_list";

    /// <summary>"*" when the caller gave no query.</summary>
    public string? Query { get; init; }
    public int Limit { get; init; } = 20;

    public required ScopeContext Context { get; init; }

    public SqlCollectionResponse? Response { get; internal set; }
}

/// <summary>Parsed SQL sys.sql_bag_get command: one saved finding by id.</summary>
public sealed class SqlBagGetCommand : IPluginCommand
{
    public string PluginName => "sql-explorer";
    public string OperationName => "bag_get";

    public required string Id { get; init; }

    public required ScopeContext Context { get; init; }

    /// <summary>The finding as camelCase JSON; the reader disposes it.</summary>
    public JsonDocument? Response { get; internal set; }
}

/// <summary>
/// Parsed SQL sys.sql_bag_edit command: a partial update of a saved finding; null fields keep
/// the stored value.
/// </summary>
public sealed class SqlBagEditCommand : IPluginCommand
{
    public string PluginName => "sql-explorer";
    public string OperationName => "bag_edit";

    public required string Id { get; init; }
    public string? Name { get; init; }
    public string? Purpose { get; init; }
    public string? Sql { get; init; }
    public string? Context_ { get; init; }
    public string[]? Tags { get; init; }
    public string[]? Related { get; init; }

    public required ScopeContext Context { get; init; }

    public string? SavedId { get; internal set; }
}

/// <summary>Parsed SQL sys.sql_bag_delete command: forgets a saved finding.</summary>
public sealed class SqlBagDeleteCommand : IPluginCommand
{
    public string PluginName => "sql-explorer";
    public string OperationName => "bag_delete";

    public required string Id { get; init; }

    public required ScopeContext Context { get; init; }

    public bool Success { get; internal set; }
}
