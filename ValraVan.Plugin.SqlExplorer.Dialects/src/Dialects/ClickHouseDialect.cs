/*
 * Builds ClickHouse SQL text for browsing the catalog (databases, tables, views, columns,
 * functions, indexes) and for limiting, paging and explaining user queries. Filter values go into
 * the SQL as named parameters (@schemaName, @namePattern, @tableName, @routineName, @pattern),
 * which the caller binds. Methods that take identifier arguments pass them to ValidateIdentifier
 * first, so bad input throws before any text is built. When no schema filter is given, catalog
 * queries skip the system and information_schema databases. The relationship, trigger and
 * procedure queries keep their column lists but return zero rows through WHERE 0 = 1.
 */
using global::System;
using global::System.Collections.Generic;
using global::System.Data.Common;
using global::System.Text.RegularExpressions;

namespace ValraVan.Plugin.SqlExplorer.Dialects;

/// <summary>
/// ClickHouse dialect using system.tables/system.columns.
/// </summary>
public sealed class ClickHouseDialect : DialectBase
{
    /// <summary>
    /// DialectFactory maps both "clickhouse" and "ch" to this class, but this property always
    /// reports "clickhouse".
    /// </summary>
    public override string ProviderName => "clickhouse";

    /// <summary>
    /// Returns an unopened connection; the caller opens and disposes it.
    /// </summary>
    public override DbConnection CreateConnection(string connectionString)
        => new ClickHouse.Client.ADO.ClickHouseConnection(connectionString);

    public override string GetTablesQuery(string schemaFilter, string? namePattern = null)
    {
        ValidateIdentifier(schemaFilter);
        var conditions = new List<string>
        {
            string.IsNullOrEmpty(schemaFilter)
                ? "database NOT IN ('system', 'INFORMATION_SCHEMA', 'information_schema')"
                : "database = @schemaName"
        };

        // The pattern is tested against both the table name and the database name, so one search
        // term can find either.
        if (!string.IsNullOrEmpty(namePattern))
            conditions.Add("(name LIKE @namePattern OR database LIKE @namePattern)");

        // COUNT(*) OVER() repeats the full match count on every row, so it still gives the unpaged
        // total after ApplyPaging cuts the rows.
        return $"SELECT database AS table_schema, name AS table_name, engine AS table_type, " +
               $"COUNT(*) OVER() AS total_count " +
               $"FROM system.tables WHERE {string.Join(" AND ", conditions)} ORDER BY database, name";
    }

    public override string GetColumnsQuery(string tableName, string schemaName)
    {
        ValidateIdentifier(tableName);
        ValidateIdentifier(schemaName);
        // With no schema given, tables of the same name in different databases all add their
        // columns to the result.
        var dbFilter = string.IsNullOrEmpty(schemaName) ? "" : " AND database = @schemaName";
        // Nullability is read from the type text, so Nullable(String) reports YES and String
        // reports NO. character_maximum_length is always NULL.
        return $"SELECT name AS column_name, type AS data_type, " +
               $"CASE WHEN type LIKE 'Nullable(%' THEN 'YES' ELSE 'NO' END AS is_nullable, " +
               $"default_expression AS column_default, NULL AS character_maximum_length " +
               $"FROM system.columns WHERE table = @tableName{dbFilter} " +
               $"ORDER BY position";
    }

    /// <summary>
    /// column_count comes from a correlated subquery over system.columns for each table. The query
    /// takes no parameters.
    /// </summary>
    public override string GetSchemaOverviewQuery() =>
        "SELECT t.database AS table_schema, t.name AS table_name, t.engine AS table_type, " +
        "(SELECT count() FROM system.columns c WHERE c.database = t.database AND c.table = t.name) AS column_count " +
        "FROM system.tables t WHERE t.database NOT IN ('system', 'INFORMATION_SCHEMA', 'information_schema') " +
        "ORDER BY t.database, t.name";

    /// <summary>
    /// Prefixes the statement exactly as given; unlike ApplyRowLimit, it does not trim a trailing
    /// semicolon.
    /// </summary>
    public override string WrapExplain(string sql) => $"EXPLAIN PLAN {sql}";

    /// <summary>
    /// The check scans the whole text, so a LIMIT inside a subquery also leaves the statement
    /// unchanged. The [\d{(] class also accepts a {name:Type} placeholder or a parenthesised count.
    /// With limit 500, "SELECT * FROM t;" becomes "SELECT * FROM t LIMIT 500".
    /// </summary>
    public override string ApplyRowLimit(string sql, int limit)
    {
        // Only a LIMIT clause (the keyword followed by a count or parameter) suppresses the added limit.
        if (Regex.IsMatch(sql, @"\bLIMIT\s+[\d{(]", RegexOptions.IgnoreCase))
            return sql;
        // Trailing whitespace and then semicolons are stripped, so the appended clause stays
        // inside the statement.
        return $"{sql.TrimEnd().TrimEnd(';')} LIMIT {limit}";
    }

    /// <summary>
    /// The engine is returned in the owner column and encoding is an empty string.
    /// </summary>
    public override string GetDatabasesQuery() =>
        "SELECT name AS database_name, engine AS owner, '' AS encoding " +
        "FROM system.databases " +
        "WHERE name NOT IN ('system', 'INFORMATION_SCHEMA', 'information_schema') " +
        "ORDER BY name";

    public override string GetViewsQuery(string schemaFilter, string? namePattern = null)
    {
        ValidateIdentifier(schemaFilter);
        // Any engine whose name ends in View matches, including View and MaterializedView.
        var conditions = new List<string>
        {
            string.IsNullOrEmpty(schemaFilter)
                ? "database NOT IN ('system', 'INFORMATION_SCHEMA', 'information_schema')"
                : "database = @schemaName",
            "engine LIKE '%View'"
        };

        if (!string.IsNullOrEmpty(namePattern))
            conditions.Add("(name LIKE @namePattern OR database LIKE @namePattern)");

        return $"SELECT database AS table_schema, name AS table_name, COUNT(*) OVER() AS total_count " +
               $"FROM system.tables WHERE {string.Join(" AND ", conditions)} " +
               $"ORDER BY database, name";
    }

    /// <summary>
    /// WHERE 0 = 1 always yields an empty result. The identifiers are still validated, so invalid
    /// input throws here too.
    /// </summary>
    public override string GetProceduresQuery(string schemaFilter, string name, string? namePattern = null)
    {
        ValidateIdentifier(schemaFilter);
        ValidateIdentifier(name);
        return "SELECT name AS schema_name, name AS routine_name, '' AS definition " +
               "FROM system.functions WHERE 0 = 1";
    }

    public override string GetFunctionsQuery(string schemaFilter, string name, string? namePattern = null)
    {
        ValidateIdentifier(schemaFilter);
        ValidateIdentifier(name);
        var conditions = new List<string>();
        // An exact name takes precedence and namePattern is ignored when name is non-empty. With
        // neither, 1 = 1 returns every function.
        if (!string.IsNullOrEmpty(name))
            conditions.Add("name = @routineName");
        else if (!string.IsNullOrEmpty(namePattern))
            conditions.Add("name LIKE @namePattern");
        var whereClause = conditions.Count > 0 ? string.Join(" AND ", conditions) : "1 = 1";
        // schema_name is the constant 'system', and coalesce turns a missing create_query into an
        // empty definition.
        return $"SELECT 'system' AS schema_name, name AS routine_name, " +
               $"coalesce(create_query, '') AS definition, COUNT(*) OVER() AS total_count " +
               $"FROM system.functions WHERE {whereClause} ORDER BY name";
    }

    /// <summary>
    /// Reads data-skipping indices and returns each one's expression text as its definition.
    /// </summary>
    public override string GetIndexesQuery(string tableName, string schemaName)
    {
        ValidateIdentifier(tableName);
        ValidateIdentifier(schemaName);
        var dbFilter = string.IsNullOrEmpty(schemaName) ? "" : " AND database = @schemaName";
        return $"SELECT database AS schema_name, name AS index_name, expr AS definition " +
               $"FROM system.data_skipping_indices WHERE table = @tableName{dbFilter} " +
               $"ORDER BY name";
    }

    public override string GetRelationshipsQuery(string tableName, string schemaName)
    {
        // Selecting from system.numbers with WHERE 0 = 1 gives zero rows while keeping the
        // expected column names.
        ValidateIdentifier(tableName);
        ValidateIdentifier(schemaName);
        // ClickHouse doesn't enforce FK constraints; return empty result set
        return "SELECT '' AS constraint_name, '' AS table_schema, '' AS table_name, '' AS column_name, " +
               "'' AS foreign_table_schema, '' AS foreign_table_name, '' AS foreign_column_name FROM system.numbers WHERE 0 = 1";
    }

    public override string GetTriggersQuery(string tableName, string schemaName)
    {
        ValidateIdentifier(tableName);
        ValidateIdentifier(schemaName);
        // ClickHouse doesn't have triggers; return empty result set
        return "SELECT '' AS trigger_name, '' AS event_manipulation, '' AS action_timing, '' AS action_statement FROM system.numbers WHERE 0 = 1";
    }

    /// <summary>
    /// Callers can pass pattern through EscapeLikePattern to match a literal % or _. System
    /// databases stay excluded even when schemaFilter names one.
    /// </summary>
    public override string GetSearchQuery(string pattern, string schemaFilter)
    {
        ValidateIdentifier(schemaFilter);
        var dbFilter = string.IsNullOrEmpty(schemaFilter) ? "" : " AND database = @schemaName";
        return $"SELECT database AS schema_name, name AS object_name, engine AS object_type " +
               $"FROM system.tables WHERE name LIKE @pattern{dbFilter} " +
               $"AND database NOT IN ('system', 'INFORMATION_SCHEMA', 'information_schema') " +
               $"ORDER BY object_type, schema_name, object_name";
    }

    public override string GetDefinitionQuery(string kind, string schemaFilter)
    {
        ValidateIdentifier(schemaFilter);
        var dbFilter = string.IsNullOrEmpty(schemaFilter) ? "" : " AND database = @schemaName";
        return $"SELECT create_table_query AS definition FROM system.tables WHERE name = @routineName{dbFilter}";
    }

    /// <summary>
    /// Backslash is escaped first so the backslashes added before % and _ are not doubled again.
    /// For example, a_b% becomes a\_b\%. A null argument throws.
    /// </summary>
    public override string EscapeLikePattern(string raw)
    {
        ArgumentNullException.ThrowIfNull(raw);
        return raw.Replace("\\", "\\\\", StringComparison.Ordinal)
                  .Replace("%", "\\%", StringComparison.Ordinal)
                  .Replace("_", "\\_", StringComparison.Ordinal);
    }

    /// <summary>
    /// With skip 40 and take 20 this appends LIMIT 20 OFFSET 40. Unlike ApplyRowLimit, it does not
    /// check for an existing LIMIT.
    /// </summary>
    public override string ApplyPaging(string sql, int skip, int take)
        => $"{sql.TrimEnd().TrimEnd(';')} LIMIT {take} OFFSET {skip}";
}
