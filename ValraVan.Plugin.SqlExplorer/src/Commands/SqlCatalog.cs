using System.Text.Json;
using ValraVan.Plugin.Abstractions;
using ValraVan.Plugin.Abstractions.Dispatch;

namespace ValraVan.Plugin.SqlExplorer.Commands;

/// <summary>
/// Selects which fixed catalog query the handler should execute.
/// </summary>
public enum SqlCatalogType
{
    /// <summary>
    /// Member names lowercased form the wire operation names, so renaming or reordering affects
    /// CatalogType values and the OperationName the resolver emits.
    /// </summary>
    Tables,
    Databases,
    Views,
    Procedures,
    Functions,
    Indexes,
    Relationships,
    Triggers,
    Search,
    /// <summary>
    /// Built by its own branch in the resolver, without pagination, with the "kind" field carried
    /// in Pattern.
    /// </summary>
    Definition
}

/// <summary>
/// Typed DB-catalog command. All ten introspection operations (tables,
/// databases, views, procedures, functions, indexes, relationships,
/// triggers, search, definition) construct one of these via
/// <see cref="SqlCommandResolver"/>; the handler switches on
/// <see cref="CatalogType"/> to pick the right query.
/// </summary>
public sealed class SqlCatalogCommand : IPluginCommand
{
    /// <summary>
    /// Taken from SqlOperations rather than the literal the other commands use; both must match for
    /// routing.
    /// </summary>
    public string PluginName => SqlOperations.PluginName;

    // Discriminator for handler-side switching. Matches the lowercase
    // operation name on the wire (e.g. "tables", "functions").
    public required SqlCatalogType CatalogType { get; init; }

    // Wire-name of the catalog op (tables, databases, functions, etc.), kept
    // aligned with CatalogType.
    public required string OperationName { get; init; }

    public required string Connection { get; init; }

    // Optional schema filter — narrows the catalog query.
    public string? Schema { get; init; }

    // Optional table-name filter.
    public string? Table { get; init; }

    // Optional object-name filter.
    public string? Name { get; init; }

    // Optional pattern filter. For sys.sql_definition it carries the
    // definition kind instead.
    public string? Pattern { get; init; }

    // Optional database qualifier.
    public string? Database { get; init; }

    // Pagination, already normalised by the resolver (Skip ≥ 0, Take ∈ [1, 1000]).
    public int? Skip { get; init; }

    /// <summary>
    /// Null means no take was given or it could not be parsed; otherwise it stays between 1 and
    /// 1000, so 0 becomes 1 and 5000 becomes 1000.
    /// </summary>
    public int? Take { get; init; }

    public required ScopeContext Context { get; init; }

    /// <summary>
    /// Null until a handler runs the chosen catalog query.
    /// </summary>
    public SqlCollectionResponse? Response { get; set; }
}
