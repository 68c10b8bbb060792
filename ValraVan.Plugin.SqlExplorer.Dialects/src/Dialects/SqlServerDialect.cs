/*
 * Builds SQL Server catalog queries and query rewrites, leaving filter values as named parameters
 * (@schemaName, @tableName, @routineName, @namePattern, @pattern) for the caller to bind. Builders
 * that take identifiers pass them to the base ValidateIdentifier first, then assemble WHERE
 * fragments from the non-empty filters. Catalog references are written as bare
 * INFORMATION_SCHEMA.* and sys.* names so ScopeCatalogToDatabase can later prefix them with a
 * bracketed database name. Listing queries pair a COUNT(*) OVER() total with an ORDER BY, which
 * the OFFSET/FETCH form from ApplyPaging requires. Every LIKE on @namePattern names backslash as
 * its escape, to match EscapeLikePattern.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Text.RegularExpressions;
using Microsoft.Data.SqlClient;

namespace ValraVan.Plugin.SqlExplorer.Dialects;

/// <summary>
/// SQL Server-specific SQL dialect.
/// </summary>
public sealed class SqlServerDialect : DialectBase
{
    /// <inheritdoc />
    public override string ProviderName => "sqlserver";

    /// <inheritdoc />
    public override DbConnection CreateConnection(string connectionString)
        => new SqlConnection(connectionString);

    /// <inheritdoc />
    public override string GetTablesQuery(string schemaFilter, string namePattern = null)
    {
        ValidateIdentifier(schemaFilter);

        // The first clause always exists, so the WHERE is never empty. With no schema, sys and
        // INFORMATION_SCHEMA are excluded; with a schema, only that schema is kept.
        var whereClauses = new List<string>
        {
            string.IsNullOrEmpty(schemaFilter)
                ? "TABLE_SCHEMA NOT IN ('sys', 'INFORMATION_SCHEMA')"
                : "TABLE_SCHEMA = @schemaName"
        };

        if (!string.IsNullOrEmpty(namePattern))
        {
            // Each LIKE repeats ESCAPE '\' because SQL Server's LIKE has no default escape
            // character. Without it, the backslashes from EscapeLikePattern would be matched
            // literally, and the escaped a\_b would no longer find a_b.
            whereClauses.Add(
                "(TABLE_NAME LIKE @namePattern ESCAPE '\\' OR TABLE_SCHEMA LIKE @namePattern ESCAPE '\\')");
        }

        // Catalog columns are aliased to the lower-case names the interface lists. COUNT(*) OVER()
        // counts the filtered rows before ApplyPaging's OFFSET/FETCH, and the ORDER BY here is
        // what makes that paging clause valid.
        return $"SELECT TABLE_SCHEMA AS table_schema, TABLE_NAME AS table_name, TABLE_TYPE AS table_type, " +
               $"COUNT(*) OVER() AS total_count " +
               $"FROM INFORMATION_SCHEMA.TABLES WHERE {string.Join(" AND ", whereClauses)} " +
               $"ORDER BY TABLE_SCHEMA, TABLE_NAME";
    }

    /// <inheritdoc />
    public override string GetColumnsQuery(string tableName, string schemaName)
    {
        ValidateIdentifier(tableName);
        ValidateIdentifier(schemaName);

        // With no schema, columns of same-named tables in different schemas come back together,
        // interleaved by ORDINAL_POSITION.
        string schemaClause = string.IsNullOrEmpty(schemaName)
            ? ""
            : " AND TABLE_SCHEMA = @schemaName";

        return $"SELECT COLUMN_NAME AS column_name, DATA_TYPE AS data_type, IS_NULLABLE AS is_nullable, " +
               $"COLUMN_DEFAULT AS column_default, CHARACTER_MAXIMUM_LENGTH AS character_maximum_length " +
               $"FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME = @tableName{schemaClause} " +
               $"ORDER BY ORDINAL_POSITION";
    }

    /// <inheritdoc />
    public override string GetSchemaOverviewQuery()
    {
        // Unparameterised; the correlated COUNT matches on schema and table name together.
        return "SELECT t.TABLE_SCHEMA AS table_schema, t.TABLE_NAME AS table_name, t.TABLE_TYPE AS table_type, " +
               "(SELECT COUNT(*) FROM INFORMATION_SCHEMA.COLUMNS c WHERE c.TABLE_SCHEMA = t.TABLE_SCHEMA AND c.TABLE_NAME = t.TABLE_NAME) AS column_count " +
               "FROM INFORMATION_SCHEMA.TABLES t WHERE t.TABLE_SCHEMA NOT IN ('sys', 'INFORMATION_SCHEMA') " +
               "ORDER BY t.TABLE_SCHEMA, t.TABLE_NAME";
    }

    /// <inheritdoc />
    public override string WrapExplain(string sql) => sql; // No-op.

    /// <inheritdoc />
    public override string ApplyRowLimit(string sql, int limit)
    {
        // Insert TOP right after the first "SELECT" keyword (and after a following DISTINCT),
        // unless the caller already specified one.
        if (Regex.IsMatch(sql, @"\bTOP\b", RegexOptions.IgnoreCase))
            return sql;

        // The first occurrence of the letters SELECT, in any case, marks where TOP is inserted.
        int idx = sql.IndexOf("SELECT", StringComparison.OrdinalIgnoreCase);
        if (idx >= 0)
        {
            // 6 is the length of "SELECT", so insertAt points just past the keyword.
            int insertAt = idx + 6;
            // DISTINCT must come before TOP, so when it follows SELECT the insertion point moves
            // past it. With limit 50, "SELECT DISTINCT name FROM t" matches " DISTINCT" (9
            // characters), insertAt moves from 6 to 15, and the result is "SELECT DISTINCT TOP 50
            // name FROM t". "SELECT name FROM t" becomes "SELECT TOP 50 name FROM t".
            Match distinct = Regex.Match(sql.Substring(insertAt), @"^\s+DISTINCT\b", RegexOptions.IgnoreCase);
            if (distinct.Success)
                insertAt += distinct.Length;
            return sql.Insert(insertAt, $" TOP {limit}");
        }

        // Text with no SELECT at all, such as an EXEC call, is returned unchanged and therefore
        // without a limit.
        return sql;
    }

    /// <inheritdoc />
    public override string GetDatabasesQuery()
        => "SELECT name AS database_name, SUSER_SNAME(owner_sid) AS owner, state_desc AS state " +
           "FROM sys.databases WHERE database_id > 4 ORDER BY name";

    /// <inheritdoc />
    public override string GetViewsQuery(string schemaFilter, string namePattern = null)
    {
        ValidateIdentifier(schemaFilter);

        // Same clause set as the table listing, over INFORMATION_SCHEMA.VIEWS.
        var whereClauses = new List<string>
        {
            string.IsNullOrEmpty(schemaFilter)
                ? "TABLE_SCHEMA NOT IN ('sys', 'INFORMATION_SCHEMA')"
                : "TABLE_SCHEMA = @schemaName"
        };

        if (!string.IsNullOrEmpty(namePattern))
        {
            whereClauses.Add(
                "(TABLE_NAME LIKE @namePattern ESCAPE '\\' OR TABLE_SCHEMA LIKE @namePattern ESCAPE '\\')");
        }

        // There is no table_type column here; every row is a view.
        return $"SELECT TABLE_SCHEMA AS table_schema, TABLE_NAME AS table_name, " +
               $"COUNT(*) OVER() AS total_count " +
               $"FROM INFORMATION_SCHEMA.VIEWS WHERE {string.Join(" AND ", whereClauses)} " +
               $"ORDER BY TABLE_SCHEMA, TABLE_NAME";
    }

    /// <inheritdoc />
    public override string GetProceduresQuery(string schemaFilter, string name, string namePattern = null)
    {
        ValidateIdentifier(schemaFilter);
        ValidateIdentifier(name);

        // INFORMATION_SCHEMA.ROUTINES holds procedures and functions together, and ROUTINE_TYPE
        // separates them.
        var whereClauses = new List<string> { "ROUTINE_TYPE = 'PROCEDURE'" };
        if (!string.IsNullOrEmpty(schemaFilter))
            whereClauses.Add("ROUTINE_SCHEMA = @schemaName");
        // A specific name switches to lookup mode: @routineName is bound, and neither the
        // system-schema exclusion nor namePattern applies. An empty name lists user procedures,
        // optionally narrowed by the pattern.
        if (!string.IsNullOrEmpty(name))
            whereClauses.Add("ROUTINE_NAME = @routineName");
        else
        {
            // List mode: exclude system schemas and apply the optional pattern.
            whereClauses.Add("ROUTINE_SCHEMA NOT IN ('sys', 'INFORMATION_SCHEMA')");
            if (!string.IsNullOrEmpty(namePattern))
                whereClauses.Add("(ROUTINE_NAME LIKE @namePattern ESCAPE '\\' OR ROUTINE_SCHEMA LIKE @namePattern ESCAPE '\\')");
        }

        string whereClause = string.Join(" AND ", whereClauses);
        // Lookup mode returns the catalog's ROUTINE_DEFINITION text in place of the paging total.
        string selectAndCount = string.IsNullOrEmpty(name)
            ? "ROUTINE_SCHEMA AS schema_name, ROUTINE_NAME AS routine_name, COUNT(*) OVER() AS total_count"
            : "ROUTINE_SCHEMA AS schema_name, ROUTINE_NAME AS routine_name, ROUTINE_DEFINITION AS definition";

        return $"SELECT {selectAndCount} " +
               $"FROM INFORMATION_SCHEMA.ROUTINES WHERE {whereClause} ORDER BY ROUTINE_SCHEMA, ROUTINE_NAME";
    }

    /// <inheritdoc />
    public override string GetFunctionsQuery(string schemaFilter, string name, string namePattern = null)
    {
        ValidateIdentifier(schemaFilter);
        ValidateIdentifier(name);

        // Same as the procedure query, but ROUTINE_TYPE 'FUNCTION' selects the function rows
        // instead.
        var whereClauses = new List<string> { "ROUTINE_TYPE = 'FUNCTION'" };
        if (!string.IsNullOrEmpty(schemaFilter))
            whereClauses.Add("ROUTINE_SCHEMA = @schemaName");
        if (!string.IsNullOrEmpty(name))
            whereClauses.Add("ROUTINE_NAME = @routineName");
        else
        {
            whereClauses.Add("ROUTINE_SCHEMA NOT IN ('sys', 'INFORMATION_SCHEMA')");
            if (!string.IsNullOrEmpty(namePattern))
                whereClauses.Add("(ROUTINE_NAME LIKE @namePattern ESCAPE '\\' OR ROUTINE_SCHEMA LIKE @namePattern ESCAPE '\\')");
        }

        string whereClause = string.Join(" AND ", whereClauses);
        string selectAndCount = string.IsNullOrEmpty(name)
            ? "ROUTINE_SCHEMA AS schema_name, ROUTINE_NAME AS routine_name, COUNT(*) OVER() AS total_count"
            : "ROUTINE_SCHEMA AS schema_name, ROUTINE_NAME AS routine_name, ROUTINE_DEFINITION AS definition";

        return $"SELECT {selectAndCount} " +
               $"FROM INFORMATION_SCHEMA.ROUTINES WHERE {whereClause} ORDER BY ROUTINE_SCHEMA, ROUTINE_NAME";
    }

    /// <inheritdoc />
    public override string GetIndexesQuery(string tableName, string schemaName)
    {
        ValidateIdentifier(tableName);
        ValidateIdentifier(schemaName);

        string schemaClause = string.IsNullOrEmpty(schemaName)
            ? ""
            : " AND s.name = @schemaName";

        // STRING_AGG ordered by key_ordinal lists key columns in index order, so an index on
        // (LastName, FirstName) yields "LastName, FirstName". i.name IS NOT NULL drops heap
        // entries, and the GROUP BY collapses the per-column join rows into one row per index.
        return $"SELECT s.name AS schema_name, i.name AS index_name, i.type_desc AS index_type, i.is_unique, i.is_primary_key, " +
               $"STRING_AGG(c.name, ', ') WITHIN GROUP (ORDER BY ic.key_ordinal) AS columns " +
               $"FROM sys.indexes i " +
               $"JOIN sys.index_columns ic ON i.object_id = ic.object_id AND i.index_id = ic.index_id " +
               $"JOIN sys.columns c ON ic.object_id = c.object_id AND ic.column_id = c.column_id " +
               $"JOIN sys.tables t ON i.object_id = t.object_id " +
               $"JOIN sys.schemas s ON t.schema_id = s.schema_id " +
               $"WHERE t.name = @tableName AND i.name IS NOT NULL{schemaClause} " +
               $"GROUP BY s.name, i.name, i.type_desc, i.is_unique, i.is_primary_key " +
               $"ORDER BY i.name";
    }

    /// <inheritdoc />
    public override string GetRelationshipsQuery(string tableName, string schemaName)
    {
        ValidateIdentifier(tableName);
        ValidateIdentifier(schemaName);

        string schemaClause = string.IsNullOrEmpty(schemaName)
            ? ""
            : " AND s1.name = @schemaName";

        // Tables, schemas and columns are joined twice: suffix 1 is the referencing side and
        // suffix 2 the referenced side. sys.foreign_key_columns has one row per column pair, so a
        // two-column key returns two rows under one constraint_name. The schema filter applies to
        // the referencing table only.
        return $"SELECT fk.name AS constraint_name, s1.name AS table_schema, t1.name AS table_name, " +
               $"c1.name AS column_name, s2.name AS foreign_table_schema, t2.name AS foreign_table_name, c2.name AS foreign_column_name " +
               $"FROM sys.foreign_keys fk " +
               $"JOIN sys.foreign_key_columns fkc ON fk.object_id = fkc.constraint_object_id " +
               $"JOIN sys.tables t1 ON fkc.parent_object_id = t1.object_id " +
               $"JOIN sys.schemas s1 ON t1.schema_id = s1.schema_id " +
               $"JOIN sys.columns c1 ON fkc.parent_object_id = c1.object_id AND fkc.parent_column_id = c1.column_id " +
               $"JOIN sys.tables t2 ON fkc.referenced_object_id = t2.object_id " +
               $"JOIN sys.schemas s2 ON t2.schema_id = s2.schema_id " +
               $"JOIN sys.columns c2 ON fkc.referenced_object_id = c2.object_id AND fkc.referenced_column_id = c2.column_id " +
               $"WHERE t1.name = @tableName{schemaClause} ORDER BY fk.name";
    }

    /// <inheritdoc />
    public override string GetTriggersQuery(string tableName, string schemaName)
    {
        ValidateIdentifier(tableName);
        ValidateIdentifier(schemaName);

        string schemaClause = string.IsNullOrEmpty(schemaName)
            ? ""
            : " AND s.name = @schemaName";

        // sys.trigger_events has one row per firing event, so a trigger on INSERT and UPDATE is
        // listed twice. The LEFT JOIN keeps triggers with no sys.sql_modules row, giving them a
        // null definition. Timing is derived from is_instead_of_trigger: true maps to INSTEAD OF,
        // anything else to AFTER.
        return $"SELECT tr.name AS trigger_name, te.type_desc AS event_type, " +
               $"CASE WHEN tr.is_instead_of_trigger = 1 THEN 'INSTEAD OF' ELSE 'AFTER' END AS action_timing, " +
               $"sm.definition AS definition " +
               $"FROM sys.triggers tr " +
               $"LEFT JOIN sys.sql_modules sm ON sm.object_id = tr.object_id " +
               $"JOIN sys.trigger_events te ON tr.object_id = te.object_id " +
               $"JOIN sys.tables t ON tr.parent_id = t.object_id " +
               $"JOIN sys.schemas s ON t.schema_id = s.schema_id " +
               $"WHERE t.name = @tableName{schemaClause} ORDER BY tr.name";
    }

    /// <inheritdoc />
    public override string GetSearchQuery(string pattern, string schemaFilter)
    {
        ValidateIdentifier(schemaFilter);

        string schemaClause = string.IsNullOrEmpty(schemaFilter)
            ? ""
            : " AND TABLE_SCHEMA = @schemaName";

        // Routines name their schema column ROUTINE_SCHEMA, so they need a second clause that
        // binds the same @schemaName.
        string routineSchemaClause = string.IsNullOrEmpty(schemaFilter)
            ? ""
            : " AND ROUTINE_SCHEMA = @schemaName";

        // Only BASE TABLE rows come from TABLES, so views, which that catalog also lists, are
        // returned once through the VIEWS branch. The ORDER BY on the shared aliases sorts the
        // whole union.
        return $"SELECT TABLE_SCHEMA AS schema_name, TABLE_NAME AS object_name, TABLE_TYPE AS object_type " +
               $"FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_NAME LIKE @pattern{schemaClause} " +
               $"AND TABLE_TYPE = 'BASE TABLE' AND TABLE_SCHEMA NOT IN ('sys', 'INFORMATION_SCHEMA') " +
               $"UNION ALL " +
               $"SELECT TABLE_SCHEMA AS schema_name, TABLE_NAME AS object_name, 'VIEW' AS object_type " +
               $"FROM INFORMATION_SCHEMA.VIEWS WHERE TABLE_NAME LIKE @pattern{schemaClause} " +
               $"AND TABLE_SCHEMA NOT IN ('sys', 'INFORMATION_SCHEMA') " +
               $"UNION ALL " +
               $"SELECT ROUTINE_SCHEMA AS schema_name, ROUTINE_NAME AS object_name, ROUTINE_TYPE AS object_type " +
               $"FROM INFORMATION_SCHEMA.ROUTINES WHERE ROUTINE_NAME LIKE @pattern{routineSchemaClause} " +
               $"AND ROUTINE_SCHEMA NOT IN ('sys', 'INFORMATION_SCHEMA') " +
               $"ORDER BY object_type, schema_name, object_name";
    }

    /// <inheritdoc />
    public override string GetDefinitionQuery(string kind, string schemaFilter)
    {
        ValidateIdentifier(schemaFilter);

        // Only the exact kind "tables" builds a reconstruction; every other kind falls through to
        // the sys.sql_modules lookup below.
        if (kind == "tables")
        {
            // SQL Server has no catalog function for CREATE TABLE (SMO's scripter is the charted
            // exception). This reconstructs a reasonable approximation from sys.columns/sys.types.
            string schemaClause = string.IsNullOrEmpty(schemaFilter) ? "" : " AND s.name = @schemaName";
            // Each column is emitted as a comma, CR LF, indent and bracketed name, and STUFF(...,
            // 1, 3, '') cuts the leading comma and CR LF from the first one. FOR XML PATH('') with
            // TYPE and .value() concatenates the rows without XML-escaping characters such as < in
            // defaults. nvarchar and nchar max_length is in bytes, so 100 becomes nvarchar(50),
            // and -1 becomes max. With no primary key, the key part is null and ISNULL drops that
            // whole line.
            return "SELECT 'CREATE TABLE [' + s.name + '].[' + t.name + '] (' + CHAR(13) + CHAR(10) + " +
                   "STUFF((SELECT ',' + CHAR(13) + CHAR(10) + '    [' + c.name + '] ' + " +
                   "CASE WHEN tp.name IN ('varchar','char','varbinary') THEN tp.name + '(' + CASE WHEN c.max_length = -1 THEN 'max' ELSE CAST(c.max_length AS varchar(10)) END + ')' " +
                   "WHEN tp.name IN ('nvarchar','nchar') THEN tp.name + '(' + CASE WHEN c.max_length = -1 THEN 'max' ELSE CAST(c.max_length / 2 AS varchar(10)) END + ')' " +
                   "WHEN tp.name IN ('decimal','numeric') THEN tp.name + '(' + CAST(c.precision AS varchar(10)) + ',' + CAST(c.scale AS varchar(10)) + ')' " +
                   "WHEN tp.name IN ('datetime2','datetimeoffset','time') THEN tp.name + '(' + CAST(c.scale AS varchar(10)) + ')' " +
                   "ELSE tp.name END + " +
                   "CASE WHEN c.is_identity = 1 THEN ' IDENTITY' ELSE '' END + " +
                   "CASE WHEN c.is_nullable = 0 THEN ' NOT NULL' ELSE ' NULL' END + " +
                   "ISNULL(' DEFAULT ' + dc.definition, '') " +
                   "FROM sys.columns c " +
                   "JOIN sys.types tp ON tp.user_type_id = c.user_type_id " +
                   "LEFT JOIN sys.default_constraints dc ON dc.object_id = c.default_object_id " +
                   "WHERE c.object_id = t.object_id ORDER BY c.column_id " +
                   "FOR XML PATH(''), TYPE).value('.', 'nvarchar(max)'), 1, 3, '') + " +
                   "ISNULL(',' + CHAR(13) + CHAR(10) + '    PRIMARY KEY (' + " +
                   "STUFF((SELECT ', [' + col.name + ']' FROM sys.indexes i " +
                   "JOIN sys.index_columns ic ON ic.object_id = i.object_id AND ic.index_id = i.index_id " +
                   "JOIN sys.columns col ON col.object_id = ic.object_id AND col.column_id = ic.column_id " +
                   "WHERE i.object_id = t.object_id AND i.is_primary_key = 1 ORDER BY ic.key_ordinal FOR XML PATH(''), TYPE).value('.', 'nvarchar(max)'), 1, 2, '') + ')', '') + " +
                   "CHAR(13) + CHAR(10) + ')' AS definition " + // approx reconstruction
                   "FROM sys.tables t JOIN sys.schemas s ON s.schema_id = t.schema_id " +
                   "WHERE t.name = @routineName" + schemaClause;
        }

        // Views, procedures and functions all expose their stored source text via sys.sql_modules,
        // since SQL Server has no dedicated "get view DDL" function.
        string moduleSchemaClause = string.IsNullOrEmpty(schemaFilter) ? "" : " AND s.name = @schemaName";
        // The schema comes through sys.objects and sys.schemas. kind is not consulted here, so any
        // module object with that name in scope returns its stored text.
        return "SELECT sm.definition AS definition " +
               "FROM sys.sql_modules sm JOIN sys.objects o ON o.object_id = sm.object_id " +
               "JOIN sys.schemas s ON s.schema_id = o.schema_id " +
               "WHERE o.name = @routineName" + moduleSchemaClause;
    }

    /// <inheritdoc />
    public override string ScopeCatalogToDatabase(string catalogSql, string database)
    {
        ValidateIdentifier(database);
        // After ValidateIdentifier, this check rejects null, empty or blank names with
        // ArgumentException.
        if (string.IsNullOrWhiteSpace(database))
            throw new ArgumentException("Database name is required for catalog scoping.");

        // Any ] in the name is doubled so the bracketed identifier cannot close early: my]db
        // becomes [my]]db]. The replacement below then prefixes each INFORMATION_SCHEMA. or sys.
        // reference, so with database Sales, sys.tables becomes [Sales].sys.tables. The match is
        // case-sensitive and relies on the casing this dialect's queries use.
        string bracketed = "[" + database.Replace("]", "]]") + "]";
        // A raw query token, so a regex splice is unavoidable. Each catalog query references a
        // single literal root (INFORMATION_SCHEMA.* or sys.*) - no dynamic FROM clauses - so the
        // single-database qualification is correct for the catalog shapes produced by the dialect.
        return Regex.Replace(catalogSql, @"\b(INFORMATION_SCHEMA|sys)\.",
            m => $"{bracketed}.{m.Groups[1].Value}.");
    }

    /// <inheritdoc />
    public override string EscapeLikePattern(string raw)
    {
        // The backslash is doubled first so the escapes added afterwards are not doubled again;
        // then %, _ and [ are escaped in turn. For example, 10%[a] becomes 10\%\[a].
        ArgumentNullException.ThrowIfNull(raw);

        // `[` opens a literal character in a LIKE bracket and pairs with the `]` written after
        // it, so an input like `[123]` would otherwise mean "any of 1, 2, 3" instead of
        // "exactly the characters `[123]`". Only used in SQL Server queries that spell out
        // `LIKE @namePattern ESCAPE '\'` explicitly (see GetTablesQuery et al.), so the
        // backslash escapes written here line up with that ESCAPE character.
        return raw
            .Replace("\\", "\\\\", StringComparison.Ordinal)
            .Replace("%", "\\%", StringComparison.Ordinal)
            .Replace("_", "\\_", StringComparison.Ordinal)
            .Replace("[", "\\[", StringComparison.Ordinal);
    }

    /// <inheritdoc />
    public override string ApplyPaging(string sql, int skip, int take)
        => $"{sql.TrimEnd().TrimEnd(';')} OFFSET {skip} ROWS FETCH NEXT {take} ROWS ONLY";
}
