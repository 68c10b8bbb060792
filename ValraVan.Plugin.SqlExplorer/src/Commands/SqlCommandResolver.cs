/*
 * Turns a named SQL explorer operation and its JSON parameters into a typed command object, or
 * null when the name is not recognised. TryCreate strips one leading prefix, then a switch on the
 * remaining name reads the fields each command needs. Required fields are read with GetProperty,
 * so a missing one throws KeyNotFoundException rather than yielding null. The private helpers
 * handle the loose parts of the input: flexible booleans, bridge targets that decide edge versus
 * server, and paging integers that may arrive as numbers or strings. The resolver keeps no state,
 * so calls are independent of each other.
 */
using System.Data;
using System.Text.Json;
using ValraVan.Plugin.Abstractions;
using ValraVan.Plugin.Abstractions.Dispatch;

namespace ValraVan.Plugin.SqlExplorer.Commands;

/// <summary>
/// Per-plugin command resolver for the SQL explorer.
/// <para>
/// An optional <c>db_</c> or <c>knowledge_</c> prefix is stripped from the
/// operation name. The remaining name is mapped to a typed command. Unknown
/// operations resolve to <c>null</c>.
/// </para>
/// <para>
/// Catalog operations are emitted per name. <c>definition</c> reads its
/// object kind from the <c>kind</c> field and carries it in <c>Pattern</c>.
/// </para>
/// </summary>
public sealed class SqlCommandResolver : IPluginCommandResolver
{
    public string PluginName => "sql-explorer";

    /// <summary>
    /// Each returned command carries the given context unchanged. The parameters element must be a
    /// JSON object, because TryGetProperty and GetProperty throw InvalidOperationException on any
    /// other kind.
    /// </summary>
    public IPluginCommand? TryCreate(string operationName, JsonElement parameters, ScopeContext context)
    {
        // Only one prefix is removed, checked in this order and case-sensitively. "db_tables"
        // becomes "tables" and "knowledge_search" becomes "search". "knowledge_db_tables" becomes
        // "db_tables" and "DB_tables" stays as is, so both fall through to null.
        var op = operationName.StartsWith("db_", StringComparison.Ordinal)
            ? operationName["db_".Length..]
            : operationName.StartsWith("knowledge_", StringComparison.Ordinal)
                ? operationName["knowledge_".Length..]
                : operationName;
        // Unlisted names return null instead of throwing. The definition case reads "kind" into
        // Pattern and reads no table, pattern or paging fields. bag_save takes tags as an array or
        // as one comma-separated string, so " a, b,,c" gives ["a","b","c"]; bag_edit takes only an
        // array. update_connection leaves AllowLoopback null when the flag is absent; a present
        // "yes" gives false.
        return op switch
        {
            "tables" => CreateCatalog(SqlCatalogType.Tables, parameters, context),
            "databases" => CreateCatalog(SqlCatalogType.Databases, parameters, context),
            "views" => CreateCatalog(SqlCatalogType.Views, parameters, context),
            "procedures" => CreateCatalog(SqlCatalogType.Procedures, parameters, context),
            "functions" => CreateCatalog(SqlCatalogType.Functions, parameters, context),
            "indexes" => CreateCatalog(SqlCatalogType.Indexes, parameters, context),
            "relationships" => CreateCatalog(SqlCatalogType.Relationships, parameters, context),
            "triggers" => CreateCatalog(SqlCatalogType.Triggers, parameters, context),
            "search" => CreateCatalog(SqlCatalogType.Search, parameters, context),
            "definition" => new SqlCatalogCommand
            {
                CatalogType = SqlCatalogType.Definition,
                OperationName = "definition",
                Connection = parameters.GetProperty("connection").GetString()!,
                Schema = parameters.TryGetProperty("schema", out var dfs) ? dfs.GetString() : null,
                Name = parameters.TryGetProperty("name", out var dfn) ? dfn.GetString() : null,
                Pattern = parameters.TryGetProperty("kind", out var dfk) ? dfk.GetString() : null,
                Database = parameters.TryGetProperty("database", out var dfd) ? dfd.GetString() : null,
                Context = context,
            },

            "connect" => new SqlConnectCommand
            {
                Connection = parameters.GetProperty("connection").GetString()!,
                ConnectionString = parameters.TryGetProperty("connectionString", out var cs) ? cs.GetString() : null,
                Context = context,
            },

            "disconnect" => new SqlDisconnectCommand
            {
                Connection = parameters.GetProperty("connection").GetString()!,
                Context = context,
            },

            "query" => new SqlQueryCommand
            {
                Connection = parameters.GetProperty("connection").GetString()!,
                Sql = parameters.GetProperty("sql").GetString()!,
                Params = parameters.TryGetProperty("params", out var p) ? p : default,
                MaxRows = JsonParameters.Number(parameters, "maxRows", 0),
                Context = context,
            },

            "explain" => new SqlExplainCommand
            {
                Connection = parameters.GetProperty("connection").GetString()!,
                Sql = parameters.GetProperty("sql").GetString()!,
                Context = context,
            },

            "schema" => new SqlSchemaCommand
            {
                Connection = parameters.GetProperty("connection").GetString()!,
                Table = parameters.TryGetProperty("table", out var t) ? t.GetString() : null,
                Schema = parameters.TryGetProperty("schema", out var s) ? s.GetString() : null,
                Context = context,
            },

            "describe" => new SqlDescribeCommand
            {
                Connection = parameters.GetProperty("connection").GetString()!,
                Table = parameters.GetProperty("table").GetString()!,
                Schema = parameters.TryGetProperty("schema", out var ds) ? ds.GetString() : null,
                Database = parameters.TryGetProperty("database", out var dd) ? dd.GetString() : null,
                Context = context,
            },

            "bag_save" => new SqlBagSaveCommand
            {
                Name = parameters.GetProperty("name").GetString()!,
                Purpose = parameters.GetProperty("purpose").GetString()!,
                Sql = parameters.TryGetProperty("sql", out var bs) ? bs.GetString() : null,
                Context_ = parameters.TryGetProperty("context", out var bc) ? bc.GetString() : null,
                // Tags come as an array, or (from the workbench's field) as one comma-separated text.
                Tags = parameters.TryGetProperty("tags", out var bt)
                    ? bt.ValueKind == JsonValueKind.String ? bt.GetString()!.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries) : JsonSerializer.Deserialize<string[]>(bt)
                    : null,
                Connection = parameters.TryGetProperty("connection", out var bcn) ? bcn.GetString() : null,
                Params = parameters.TryGetProperty("params", out var bp) ? bp.GetString() : null,
                Related = parameters.TryGetProperty("related", out var br) ? JsonSerializer.Deserialize<string[]>(br) : null,
                Context = context,
            },
            "bag_list" => new SqlBagListCommand
            {
                Query = parameters.TryGetProperty("query", out var bq) ? bq.GetString() : "*",
                Limit = JsonParameters.Number(parameters, "limit", 20),
                Context = context,
            },
            "bag_get" => new SqlBagGetCommand { Id = parameters.GetProperty("id").GetString()!, Context = context },
            "bag_edit" => new SqlBagEditCommand
            {
                Id = parameters.GetProperty("id").GetString()!,
                Name = parameters.TryGetProperty("name", out var en) ? en.GetString() : null,
                Purpose = parameters.TryGetProperty("purpose", out var ep) ? ep.GetString() : null,
                Sql = parameters.TryGetProperty("sql", out var es) ? es.GetString() : null,
                Context_ = parameters.TryGetProperty("context", out var ec) ? ec.GetString() : null,
                Tags = parameters.TryGetProperty("tags", out var et) ? JsonSerializer.Deserialize<string[]>(et) : null,
                Related = parameters.TryGetProperty("related", out var er) ? JsonSerializer.Deserialize<string[]>(er) : null,
                Context = context,
            },
            "bag_delete" => new SqlBagDeleteCommand { Id = parameters.GetProperty("id").GetString()!, Context = context },

            "add_connection" => CreateAddConnection(parameters, context),
            "remove_connection" => new SqlRemoveConnectionCommand
            {
                Connection = parameters.GetProperty("connection").GetString()!,
                Context = context,
            },
            // An absent / blank / "server" bridge unbinds.
            "rebind_connection" => new SqlRebindConnectionCommand
            {
                Connection = parameters.GetProperty("connection").GetString()!,
                BridgeId = ResolveLocationBridgeId(parameters),
                Context = context,
            },
            "update_connection" => new SqlUpdateConnectionCommand
            {
                Connection = parameters.GetProperty("connection").GetString()!,
                ConnectionString = parameters.GetProperty("connectionString").GetString()!,
                // An absent or non-string provider is passed on as null.
                Provider = parameters.TryGetProperty("provider", out var up) && up.ValueKind == JsonValueKind.String ? up.GetString() : null,
                AllowLoopback = parameters.TryGetProperty("allowLoopback", out _)
                    ? ParseFlexibleBool(parameters, "allowLoopback")
                    : null,
                Context = context,
            },
            "connections_list" => new SqlConnectionsListCommand { Context = context },
            "connection_stats" => new SqlConnectionStatsCommand { Context = context },
            _ => null,
        };
    }

    /// <summary>
    /// Reads a boolean that may arrive as JSON true/false or as a string. Anything else counts as
    /// false, including a missing field, null, numbers and unparsable text.
    /// </summary>
    private static bool ParseFlexibleBool(JsonElement parameters, string name)
    {
        if (!parameters.TryGetProperty(name, out var prop))
            return false;

        // bool.TryParse accepts only "true" or "false" in any case, so "True" gives true while
        // "1", "yes" and "on" give false.
        return prop.ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            JsonValueKind.String when bool.TryParse(prop.GetString(), out var value) => value,
            _ => false,
        };
    }

    /// <summary>
    /// "bridge" = "&lt;bridge id&gt;" binds a connection to that specific bridge.
    /// Absent / non-string / blank / "server" → null so the handler unbinds instead.
    /// </summary>
    private static string? ResolveLocationBridgeId(JsonElement parameters)
    {
        // A bridge given as a number, object or null is treated as absent rather than throwing.
        var value = parameters.TryGetProperty("bridge", out var b) && b.ValueKind == JsonValueKind.String
            ? b.GetString() : null;
        // For example, "  " and "SERVER" both give null, while "b7" passes through unchanged and
        // untrimmed.
        return string.IsNullOrWhiteSpace(value) || string.Equals(value, "server", StringComparison.OrdinalIgnoreCase) ? null : value;
    }

    /// <summary>
    /// The edge reachability surface. reachability = "edge", or a "bridge"
    /// target, selects the edge world. "allowLoopback" (default false) is
    /// honoured only for an edge connection. "bridge" = "&lt;bridge id&gt;" pins
    /// the alias to a specific bridge.
    /// </summary>
    private static SqlAddConnectionCommand CreateAddConnection(JsonElement parameters, ScopeContext context)
    {
        // A bridge target implies edge; otherwise the reachability word decides.
        var bridgeTarget = ResolveLocationBridgeId(parameters);
        // GetString throws InvalidOperationException when reachability is present but is neither a
        // string nor null. An unknown word such as "cloud" simply leaves the connection on server.
        var reachability = parameters.TryGetProperty("reachability", out var r) ? r.GetString() : null;
        var allowLoopback = ParseFlexibleBool(parameters, "allowLoopback"); // "0"/"false"/"off"/absent = off
        // For example, {"reachability":"server","bridge":"b1"} is edge because the bridge wins.
        // {"bridge":"server"} yields no target and, without reachability "edge", stays server.
        var isEdge = bridgeTarget is not null
            || string.Equals(reachability, "edge", StringComparison.OrdinalIgnoreCase);
        // Reachability is rewritten to exactly "edge" or "server", so IsEdge always sees a
        // canonical value. Loopback is dropped for server connections, so {"allowLoopback":true}
        // alone yields false. A JSON null provider falls back to Postgres.
        return new SqlAddConnectionCommand
        {
            Connection = parameters.GetProperty("connection").GetString()!,
            Provider = parameters.TryGetProperty("provider", out var p) ? p.GetString() ?? "Postgres" : "Postgres",
            ConnectionString = parameters.TryGetProperty("connectionString", out var cs) ? cs.GetString() : null,
            Reachability = isEdge ? "edge" : "server",
            BridgeId = bridgeTarget,
            AllowLoopback = isEdge && allowLoopback,
            Context = context,
        };
    }

    /// <summary>
    /// Builds a typed catalog command. Pagination parameters are normalised
    /// here (Skip ≥ 0, Take ∈ [1, 1000]) so the wire contract carries
    /// already-normalised values.
    /// </summary>
    private static SqlCatalogCommand CreateCatalog(SqlCatalogType type, JsonElement parameters, ScopeContext context)
    {
        // The local named maxRows holds the raw skip value. Negative skips are raised to 0 below,
        // so -5 becomes 0.
        var maxRows = ReadBoundedInt(parameters, "skip");
        // OperationName comes from the enum member name, so Tables gives "tables", and renaming a
        // member changes the wire name. Take is clamped: 0 gives 1, 5000 gives 1000 and 50 stays
        // 50. A missing or unreadable value leaves that paging field null.
        return new SqlCatalogCommand
        {
            CatalogType = type,
            OperationName = type.ToString().ToLowerInvariant(),
            Connection = parameters.GetProperty("connection").GetString()!,
            Schema = parameters.TryGetProperty("schema", out var s) ? s.GetString() : null,
            Table = parameters.TryGetProperty("table", out var t) ? t.GetString() : null,
            Name = parameters.TryGetProperty("name", out var n) ? n.GetString() : null,
            Pattern = parameters.TryGetProperty("pattern", out var p) ? p.GetString() : null,
            Database = parameters.TryGetProperty("database", out var d) ? d.GetString() : null,
            Skip = maxRows.HasValue ? Math.Max(0, maxRows.Value) : null,
            Take = ReadBoundedInt(parameters, "take") is { } take ? Math.Clamp(take, 1, 1000) : null,
            Context = context,
        };
    }

    /// <summary>
    /// Returns an int read from a number or a numeric string. It returns null when the key is
    /// missing or the value cannot be read as a 32-bit integer. No bounding happens here; the
    /// callers clamp.
    /// </summary>
    private static int? ReadBoundedInt(JsonElement parameters, string key)
    {
        if (!parameters.TryGetProperty(key, out var v)) return null;
        // For example, "20" and 20 both give 20. 20.5 and 3000000000 fail TryGetInt32 and give
        // null. "abc", true and null also give null.
        return v.ValueKind switch
        {
            JsonValueKind.String => int.TryParse(v.GetString(), out var s) ? s : null,
            JsonValueKind.Number when v.TryGetInt32(out var n) => n,
            _ => null,
        };
    }
}
