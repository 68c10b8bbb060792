/*
 * Builds PostgreSQL catalog queries and query rewrites, returning SQL text whose filter values
 * stay as named parameters (@schemaName, @tableName, @routineName, @namePattern, @pattern) for the
 * caller to bind. Builders that take identifiers first pass them to the base ValidateIdentifier.
 * They then choose WHERE fragments according to which optional filters are non-empty and join them
 * with AND. Listing queries carry COUNT(*) OVER(), so after ApplyPaging appends LIMIT/OFFSET each
 * returned row still reports the size of the whole filtered set. Pattern values are expected to
 * come through EscapeLikePattern, whose backslash escapes match PostgreSQL's default LIKE escape
 * character.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Text.RegularExpressions;
using Npgsql;

namespace ValraVan.Plugin.SqlExplorer.Dialects;

/// <summary>
/// PostgreSQL-specific SQL dialect.
/// </summary>
public sealed class PostgresDialect : DialectBase
{
    /// <inheritdoc />
    public override string ProviderName => "postgres";

    /// <inheritdoc />
    public override DbConnection CreateConnection(string connectionString)
        => new NpgsqlConnection(connectionString);

    /// <inheritdoc />
    public override string GetTablesQuery(string schemaFilter, string namePattern = null)
    {
        // The schema value is only checked here and later bound as @schemaName; it is never
        // written into the SQL text itself.
        ValidateIdentifier(schemaFilter);

        // The first clause is always present, so the WHERE below is never empty. With no schema,
        // the two PostgreSQL system schemas are excluded; otherwise only the named schema is kept,
        // bound through @schemaName.
        var whereClauses = new List<string>
        {
            string.IsNullOrEmpty(schemaFilter)
                ? "table_schema NOT IN ('pg_catalog', 'information_schema')"
                : "table_schema = @schemaName"
        };

        // An empty pattern adds nothing. A pattern is tried against both the table name and the
        // schema name, so "ord%" matches a table named orders in any schema, and also every table
        // in a schema named ordering. No ESCAPE clause is needed because PostgreSQL's LIKE already
        // treats backslash as its escape.
        if (!string.IsNullOrEmpty(namePattern))
        {
            whereClauses.Add(
                "(table_name LIKE @namePattern OR table_schema LIKE @namePattern)");
        }

        // COUNT(*) OVER() is evaluated over the filtered rows before any LIMIT/OFFSET from
        // ApplyPaging. With 230 matches and a page of 50, every returned row still carries
        // total_count 230.
        return $"SELECT table_schema, table_name, table_type, COUNT(*) OVER() AS total_count " +
               $"FROM information_schema.tables WHERE {string.Join(" AND ", whereClauses)} " +
               $"ORDER BY table_schema, table_name";
    }

    /// <inheritdoc />
    public override string GetColumnsQuery(string tableName, string schemaName)
    {
        // Both names are checked. The schema clause is added only when a schema is given, so
        // without one, same-named tables in different schemas return their columns together,
        // interleaved by ordinal_position.
        ValidateIdentifier(tableName);
        ValidateIdentifier(schemaName);

        string schemaClause = string.IsNullOrEmpty(schemaName)
            ? ""
            : " AND table_schema = @schemaName";

        // Adds column_default and character_maximum_length beyond the three columns the interface
        // lists; the latter is null for non-character types.
        return $"SELECT column_name, data_type, is_nullable, column_default, character_maximum_length " +
               $"FROM information_schema.columns WHERE table_name = @tableName{schemaClause} " +
               $"ORDER BY ordinal_position";
    }

    /// <inheritdoc />
    public override string GetSchemaOverviewQuery()
    {
        // Takes no filter and binds no parameters. The correlated subquery counts columns by
        // matching schema and table name together, since a table name alone can repeat across
        // schemas.
        return "SELECT t.table_schema, t.table_name, t.table_type, " +
               "(SELECT count(*) FROM information_schema.columns c WHERE c.table_schema = t.table_schema AND c.table_name = t.table_name) AS column_count " +
               "FROM information_schema.tables t WHERE t.table_schema NOT IN ('pg_catalog', 'information_schema') " +
               "ORDER BY t.table_schema, t.table_name";
    }

    /// <inheritdoc />
    public override string WrapExplain(string sql)
        => $"EXPLAIN (ANALYZE false, FORMAT JSON) {sql}";

    /// <inheritdoc />
    public override string ApplyRowLimit(string sql, int limit)
    {
        // Only append LIMIT if the query doesn't already have one.
        if (Regex.IsMatch(sql, @"\bLIMIT\s+(ALL\b|[\d@$(:])", RegexOptions.IgnoreCase))
            return sql;

        // The regex above leaves the query unchanged when it already has LIMIT followed by ALL, a
        // digit, or one of @, $, : or an opening parenthesis. Otherwise trailing whitespace and
        // then trailing semicolons are trimmed so the clause lands inside the statement: "SELECT *
        // FROM t;" with limit 100 becomes "SELECT * FROM t LIMIT 100".
        return $"{sql.TrimEnd().TrimEnd(';')} LIMIT {limit}";
    }

    /// <inheritdoc />
    public override string GetDatabasesQuery()
        => "SELECT datname AS database_name, pg_catalog.pg_get_userbyid(datdba) AS owner, " +
           "pg_catalog.pg_encoding_to_char(encoding) AS encoding " +
           "FROM pg_catalog.pg_database WHERE datistemplate = false ORDER BY datname";

    /// <inheritdoc />
    public override string GetViewsQuery(string schemaFilter, string namePattern = null)
    {
        ValidateIdentifier(schemaFilter);

        var whereClauses = new List<string>
        {
            string.IsNullOrEmpty(schemaFilter)
                ? "table_schema NOT IN ('pg_catalog', 'information_schema')"
                : "table_schema = @schemaName"
        };

        if (!string.IsNullOrEmpty(namePattern))
        {
            whereClauses.Add(
                "(table_name LIKE @namePattern OR table_schema LIKE @namePattern)");
        }

        // Same clause assembly as the table listing, but over information_schema.views; there is
        // no table_type column because every row is a view.
        return $"SELECT table_schema, table_name, COUNT(*) OVER() AS total_count " +
               $"FROM information_schema.views WHERE {string.Join(" AND ", whereClauses)} " +
               $"ORDER BY table_schema, table_name";
    }

    /// <inheritdoc />
    public override string GetProceduresQuery(string schemaFilter, string name, string namePattern = null)
    {
        ValidateIdentifier(schemaFilter);
        ValidateIdentifier(name);

        // prokind 'p' keeps only procedures and leaves out the functions, aggregates and window
        // functions that share pg_proc.
        var whereClauses = new List<string> { "p.prokind = 'p'" };
        if (!string.IsNullOrEmpty(schemaFilter))
            whereClauses.Add("n.nspname = @schemaName");
        // Lookup and list mode split here. A specific name binds @routineName and skips both the
        // system-schema exclusion and namePattern. An empty name lists user procedures, optionally
        // narrowed by the pattern.
        if (!string.IsNullOrEmpty(name))
            whereClauses.Add("p.proname = @routineName");
        else
        {
            // List mode: exclude system schemas and apply the optional pattern.
            whereClauses.Add("n.nspname NOT IN ('pg_catalog', 'information_schema')");
            if (!string.IsNullOrEmpty(namePattern))
                whereClauses.Add("(p.proname LIKE @namePattern OR n.nspname LIKE @namePattern)");
        }

        string whereClause = string.Join(" AND ", whereClauses);
        // The select list follows the same split. List mode counts the full result for paging.
        // Lookup mode instead renders each match's source with pg_get_functiondef, so overloads of
        // one name give one row each.
        string selectAndCount = string.IsNullOrEmpty(name)
            ? "n.nspname AS schema_name, p.proname AS routine_name, COUNT(*) OVER() AS total_count"
            : "n.nspname AS schema_name, p.proname AS routine_name, pg_catalog.pg_get_functiondef(p.oid) AS definition";

        // pg_proc holds only the namespace oid, so the join to pg_namespace supplies the schema
        // name used for filtering, output and ordering.
        return $"SELECT {selectAndCount} " +
               $"FROM pg_catalog.pg_proc p " +
               $"JOIN pg_catalog.pg_namespace n ON n.oid = p.pronamespace " +
               $"WHERE {whereClause} ORDER BY n.nspname, p.proname";
    }

    /// <inheritdoc />
    public override string GetFunctionsQuery(string schemaFilter, string name, string namePattern = null)
    {
        ValidateIdentifier(schemaFilter);
        ValidateIdentifier(name);

        // Identical to the procedure query except for prokind 'f', which selects ordinary
        // functions only.
        var whereClauses = new List<string> { "p.prokind = 'f'" };
        if (!string.IsNullOrEmpty(schemaFilter))
            whereClauses.Add("n.nspname = @schemaName");
        if (!string.IsNullOrEmpty(name))
            whereClauses.Add("p.proname = @routineName");
        else
        {
            whereClauses.Add("n.nspname NOT IN ('pg_catalog', 'information_schema')");
            if (!string.IsNullOrEmpty(namePattern))
                whereClauses.Add("(p.proname LIKE @namePattern OR n.nspname LIKE @namePattern)");
        }

        string whereClause = string.Join(" AND ", whereClauses);
        string selectAndCount = string.IsNullOrEmpty(name)
            ? "n.nspname AS schema_name, p.proname AS routine_name, COUNT(*) OVER() AS total_count"
            : "n.nspname AS schema_name, p.proname AS routine_name, pg_catalog.pg_get_functiondef(p.oid) AS definition";

        return $"SELECT {selectAndCount} " +
               $"FROM pg_catalog.pg_proc p " +
               $"JOIN pg_catalog.pg_namespace n ON n.oid = p.pronamespace " +
               $"WHERE {whereClause} ORDER BY n.nspname, p.proname";
    }

    /// <inheritdoc />
    public override string GetIndexesQuery(string tableName, string schemaName)
    {
        ValidateIdentifier(tableName);
        ValidateIdentifier(schemaName);

        string schemaClause = string.IsNullOrEmpty(schemaName)
            ? ""
            : " AND schemaname = @schemaName";

        // pg_indexes already exposes each index's full CREATE INDEX text as indexdef, so no
        // per-column aggregation is needed.
        return "SELECT schemaname AS schema_name, indexname AS index_name, indexdef AS definition " +
               "FROM pg_indexes WHERE tablename = @tableName" + schemaClause +
               " ORDER BY indexname";
    }

    /// <inheritdoc />
    public override string GetRelationshipsQuery(string tableName, string schemaName)
    {
        ValidateIdentifier(tableName);
        ValidateIdentifier(schemaName);

        string schemaClause = string.IsNullOrEmpty(schemaName)
            ? ""
            : " AND tc.table_schema = @schemaName";

        // The joins match on constraint name plus schema, because constraint names are unique only
        // within a schema. A multi-column key therefore returns more than one row under the same
        // constraint_name.
        return $"SELECT tc.constraint_name, tc.table_schema, tc.table_name, " +
               $"kcu.column_name, ccu.table_schema AS foreign_table_schema, " +
               $"ccu.table_name AS foreign_table_name, ccu.column_name AS foreign_column_name " +
               $"FROM information_schema.table_constraints tc " +
               $"JOIN information_schema.key_column_usage kcu ON tc.constraint_name = kcu.constraint_name AND tc.table_schema = kcu.table_schema " +
               $"JOIN information_schema.constraint_column_usage ccu ON ccu.constraint_name = tc.constraint_name AND ccu.constraint_schema = tc.constraint_schema " +
               $"WHERE tc.constraint_type = 'FOREIGN KEY' AND tc.table_name = @tableName{schemaClause} " +
               $"ORDER BY tc.constraint_name";
    }

    /// <inheritdoc />
    public override string GetTriggersQuery(string tableName, string schemaName)
    {
        ValidateIdentifier(tableName);
        ValidateIdentifier(schemaName);

        string schemaClause = string.IsNullOrEmpty(schemaName)
            ? ""
            : " AND event_object_schema = @schemaName";

        // information_schema.triggers has one row per trigger and event, so a trigger firing on
        // INSERT and UPDATE appears twice, with different event_manipulation values.
        return $"SELECT trigger_name, event_manipulation, action_timing, action_statement " +
               $"FROM information_schema.triggers WHERE event_object_table = @tableName{schemaClause} " +
               $"ORDER BY trigger_name";
    }

    /// <inheritdoc />
    public override string GetSearchQuery(string pattern, string schemaFilter)
    {
        ValidateIdentifier(schemaFilter);
        string schemaClause = string.IsNullOrEmpty(schemaFilter)
            ? ""
            : " AND table_schema = @schemaName";

        // Routines name their schema column routine_schema, so they need their own clause binding
        // the same @schemaName.
        string routineSchemaClause = string.IsNullOrEmpty(schemaFilter)
            ? ""
            : " AND routine_schema = @schemaName";

        // The three UNION ALL branches share output aliases. The tables branch keeps only BASE
        // TABLE rows, so views, which information_schema.tables also lists, come only from the
        // views branch and appear once. The final ORDER BY sorts the whole union by those aliases.
        return $"SELECT table_schema AS schema_name, table_name AS object_name, table_type AS object_type " +
               $"FROM information_schema.tables WHERE table_name LIKE @pattern{schemaClause} " +
               $"AND table_type = 'BASE TABLE' AND table_schema NOT IN ('pg_catalog', 'information_schema') " +
               $"UNION ALL " +
               $"SELECT table_schema AS schema_name, table_name AS object_name, 'VIEW' AS object_type " +
               $"FROM information_schema.views WHERE table_name LIKE @pattern{schemaClause} " +
               $"AND table_schema NOT IN ('pg_catalog', 'information_schema') " +
               $"UNION ALL " +
               $"SELECT routine_schema AS schema_name, routine_name AS object_name, routine_type AS object_type " +
               $"FROM information_schema.routines WHERE routine_name LIKE @pattern{routineSchemaClause} " +
               $"AND routine_schema NOT IN ('pg_catalog', 'information_schema') " +
               $"ORDER BY object_type, schema_name, object_name";
    }

    /// <inheritdoc />
    public override string GetDefinitionQuery(string kind, string schemaFilter)
    {
        ValidateIdentifier(schemaFilter);
        // One schema clause serves all three shapes because each joins pg_namespace as n. The
        // object name is bound as @routineName for every kind, tables and views included.
        string schemaClause = string.IsNullOrEmpty(schemaFilter) ? "" : " AND n.nspname = @schemaName";
        string query;
        // Only the exact strings "tables" and "views" get their own shapes; any other kind falls
        // to the pg_proc branch. In the table shape, the C# text E'\\n' reaches SQL as E'\n', a
        // newline escape string. The conditions attnum > 0 and NOT attisdropped keep only live
        // user columns, and relkind 'r' or 'p' covers ordinary and partitioned tables.
        if (kind == "tables")
        {
            // PostgreSQL has no single catalog function that renders a CREATE TABLE script (that
            // logic is exactly what tools like pg_dump reimplement from the catalog). This composes
            // a reasonable approximation from pg_attribute/pg_attrdef/pg_constraint: physical columns
            // with their type/nullability/default plus the primary key constraint.
            // Trigger/index/comment DDL is not included - use Indexes/Triggers.
            query = "SELECT 'CREATE TABLE ' || quote_ident(n.nspname) || '.' || quote_ident(c.relname) || ' (' || E'\\n' || "
                + "(SELECT string_agg('    ' || quote_ident(a.attname) || ' ' || format_type(a.atttypid, a.atttypmod) || "
                + "CASE WHEN a.attnotnull THEN ' NOT NULL' ELSE '' END || "
                + "COALESCE(' DEFAULT ' || pg_get_expr(ad.adbin, ad.adrelid), ''), E',\\n' ORDER BY a.attnum) "
                + "FROM pg_attribute a LEFT JOIN pg_attrdef ad ON ad.adrelid = a.attrelid AND ad.adnum = a.attnum "
                + "WHERE a.attrelid = c.oid AND a.attnum > 0 AND NOT a.attisdropped) || "
                + "COALESCE((SELECT E',\\n    ' || pg_get_constraintdef(ct.oid) FROM pg_constraint ct WHERE ct.conrelid = c.oid AND ct.contype = 'p'), '') || "
                + "E'\\n)' AS definition " // approx reconstruction
                + "FROM pg_class c JOIN pg_namespace n ON n.oid = c.relnamespace WHERE c.relname = @routineName AND c.relkind IN ('r','p')"
                + schemaClause;
        }
        else if (kind == "views")
        {
            // relkind 'v' and 'm' cover plain and materialized views. The true argument asks
            // pg_get_viewdef for pretty-printed output, and only the SELECT body is returned, with
            // no CREATE VIEW header.
            query = "SELECT pg_get_viewdef(c.oid, true) AS definition FROM pg_class c JOIN pg_namespace n ON n.oid = c.relnamespace WHERE c.relname = @routineName AND c.relkind IN ('v','m')" + schemaClause;
        }
        else
        {
            // Matches pg_proc by name alone, so each overload, procedure or function, returns its
            // own CREATE OR REPLACE text.
            query = "SELECT pg_get_functiondef(p.oid) AS definition FROM pg_proc p JOIN pg_namespace n ON n.oid = p.pronamespace WHERE p.proname = @routineName" + schemaClause;
        }

        return query;
    }

    /// <inheritdoc />
    public override string EscapeLikePattern(string raw)
    {
        ArgumentNullException.ThrowIfNull(raw);

        // Backslashes are doubled first; doing % or _ first would add backslashes that this pass
        // would then double again. For example, 50%_off becomes 50\%\_off, and a\b becomes a\\b.
        return raw
            .Replace("\\", "\\\\", StringComparison.Ordinal)
            .Replace("%", "\\%", StringComparison.Ordinal)
            .Replace("_", "\\_", StringComparison.Ordinal);
    }

    /// <inheritdoc />
    public override string ApplyPaging(string sql, int skip, int take)
        => $"{sql.TrimEnd().TrimEnd(';')} LIMIT {take} OFFSET {skip}";
}
