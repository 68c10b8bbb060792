using System.Data.Common;

namespace ValraVan.Plugin.SqlExplorer.Dialects;

/// <summary>
/// Abstracts database-specific SQL behaviour so the handler can work against
/// SQL Server, PostgreSQL, or ClickHouse without embedding dialect branches.
/// </summary>
public interface ISqlDialect
{
    /// <summary>Gets the lower-case provider name (e.g. "sqlserver", "postgres", "clickhouse").</summary>
    string ProviderName { get; }

    /// <summary>
    /// Creates an unopened <see cref="DbConnection"/> for the given connection string.
    /// </summary>
    DbConnection CreateConnection(string connectionString);

    /// <summary>
    /// Returns a SQL query that lists tables for the given schema filter.
    /// When <paramref name="schemaFilter"/> is <c>null</c>, lists tables across all user schemas.
    /// </summary>
    /// <param name="schemaFilter">The schema/database to filter by, or <c>null</c> for all user schemas.</param>
    /// <param name="namePattern">
    /// Optional LIKE pattern (with % and _ wildcards) matched against the table and schema names, or
    /// <c>null</c> for no pattern filter. The caller must pass this value escaped with
    /// <see cref="EscapeLikePattern"/> (the wildcards the user intended are applied separately, by the
    /// SQL), since the value is bound as a prepared parameter - never interpolated into the SQL text.
    /// </param>
    /// <returns>A SQL string that returns columns: table_schema, table_name, table_type, and a
    /// <c>total_count</c> column giving the total number of rows that would match with no
    /// row limit (SQL Server and PostgreSQL emit it as a window function over the full filtered
    /// result set).</returns>
    string GetTablesQuery(string? schemaFilter, string? namePattern = null);

    /// <summary>
    /// Returns a SQL query that lists columns for a given table in a given schema.
    /// </summary>
    /// <param name="tableName">The name of the table to list columns for.</param>
    /// <param name="schemaName">The schema/database to look in, or <c>null</c> for any.</param>
    /// <returns>A SQL string that returns columns: column_name, data_type, is_nullable.</returns>
    string GetColumnsQuery(string tableName, string? schemaName);

    /// <summary>
    /// Returns a SQL query that produces a database schema overview (tables and their columns).
    /// </summary>
    /// <returns>A SQL string returning a flat list of schema objects.</returns>
    string GetSchemaOverviewQuery();

    /// <summary>
    /// Wraps or prepends an EXPLAIN / execution-plan command to the given query.
    /// </summary>
    /// <param name="sql">The query to analyze.</param>
    /// <returns>SQL that returns the query plan.</returns>
    string WrapExplain(string sql);

    /// <summary>
    /// Applies a row limit to a query.
    /// For SQL Server, inserts <c>TOP n</c>; for others, appends <c>LIMIT n</c>.
    /// </summary>
    /// <param name="sql">The original query.</param>
    /// <param name="limit">Maximum rows to return.</param>
    /// <returns>Query with row limit applied.</returns>
    string ApplyRowLimit(string sql, int limit);

    /// <summary>
    /// Returns a SQL query that lists all databases.
    /// </summary>
    /// <returns>Columns: database_name, owner, and optionally encoding/state.</returns>
    string GetDatabasesQuery();

    /// <summary>
    /// Returns a SQL query that lists views for the given schema filter.
    /// </summary>
    /// <param name="schemaFilter">The schema to filter by, or <c>null</c> for all user schemas.</param>
    /// <param name="namePattern">Optional LIKE pattern matched against the view and schema names; same
    /// escaping contract as <see cref="GetTablesQuery"/>'s namePattern.</param>
    /// <returns>Columns: table_schema, table_name.</returns>
    string GetViewsQuery(string? schemaFilter, string? namePattern = null);

    /// <summary>
    /// Returns a SQL query that lists stored procedures for the given schema/name filters.
    /// </summary>
    /// <param name="schemaFilter">The schema to filter, or <c>null</c> for all.</param>
    /// <param name="name">Optional specific procedure name to look up; when empty, lists every
    /// user procedure in the schema instead.</param>
    /// <param name="namePattern">Optional LIKE pattern matched against the procedure and schema names
    /// when no specific <paramref name="name"/> is requested; same escaping contract as
    /// <see cref="GetTablesQuery"/>'s namePattern.</param>
    /// <returns>Columns: schema_name, routine_name, and (when listing all) total_count (a window
    /// function over the full filtered result set - see <see cref="GetTablesQuery"/>);
    /// when a specific name is given, also definition (the stored procedure's source text).</returns>
    string GetProceduresQuery(string? schemaFilter, string? name, string? namePattern = null);

    /// <summary>
    /// Returns a SQL query that lists scalar/table functions for the given schema/name filters.
    /// </summary>
    /// <param name="schemaFilter">The schema to filter, or <c>null</c> for all.</param>
    /// <param name="name">Optional specific function name to look up; when empty, lists every
    /// user function in the schema instead.</param>
    /// <param name="namePattern">Optional LIKE pattern matched against the function and schema names
    /// when no specific <paramref name="name"/> is requested; same escaping contract as
    /// <see cref="GetTablesQuery"/>'s namePattern.</param>
    /// <returns>Columns: schema_name, routine_name, and (when listing all) total_count (a window
    /// function over the full filtered result set - see <see cref="GetTablesQuery"/>); when a
    /// specific name is given, also definition (the function's
    /// source text).</returns>
    string GetFunctionsQuery(string? schemaFilter, string? name, string? namePattern = null);

    /// <summary>
    /// Returns a SQL query that lists indexes for the given table and schema.
    /// </summary>
    /// <param name="tableName">The name of the table to list indexes for.</param>
    /// <param name="schemaName">The schema/database to look in.</param>
    /// <returns>Columns: schema_name, index_name, and (SQL Server) index_type, is_unique, is_primary_key, columns or (PostgreSQL) definition.</returns>
    string GetIndexesQuery(string tableName, string? schemaName);

    /// <summary>
    /// Returns a SQL query that lists foreign-key relationships for the given table.
    /// </summary>
    /// <param name="tableName">The name of the table to list relationships for.</param>
    /// <param name="schemaName">The schema/database to look in.</param>
    /// <returns>Columns: constraint_name, table_schema, table_name, column_name, foreign_table_schema, foreign_table_name, foreign_column_name.</returns>
    string GetRelationshipsQuery(string tableName, string? schemaName);

    /// <summary>
    /// Returns a SQL query that lists triggers/events for the given table.
    /// </summary>
    /// <param name="tableName">The name of the table to list triggers/events for.</param>
    /// <param name="schemaName">The schema/database to look in.</param>
    /// <returns>Columns: trigger_name, and (SQL Server) event_type + action_timing + definition or (PostgreSQL) event_manipulation + action_timing + action_statement.</returns>
    string GetTriggersQuery(string tableName, string? schemaName);

    /// <summary>
    /// Returns a SQL query that searches for objects by name pattern.
    /// </summary>
    /// <param name="pattern">The search pattern (LIKE-style with % wildcards). Passed as a prepared parameter - use <see cref="EscapeLikePattern"/> first so the wildcards the caller typed are meant literally.</param>
    /// <param name="schemaFilter">Optional schema/database to restrict the search to.</param>
    /// <returns>Columns: schema_name, object_name, object_type.</returns>
    string GetSearchQuery(string pattern, string? schemaFilter);

    /// <summary>
    /// Returns a SQL query that produces a reconstructed DDL definition for a table (its columns/constraints),
    /// view (its source stored in the catalog already - a real definition, not generated), or
    /// function/procedure (likewise sourced from the catalog).
    /// </summary>
    /// <param name="kind">One of "tables", "views", "functions", "procedures".</param>
    /// <param name="schemaFilter">Optional schema/database to look within.</param>
    /// <returns>A query returning a single column: definition.</returns>
    string GetDefinitionQuery(string kind, string? schemaFilter);

    /// <summary>
    /// Rewrites a catalog query so that its catalog references point at the given database.
    /// </summary>
    /// <param name="catalogSql">A catalog query produced by this dialect.</param>
    /// <param name="database">The database to scope the catalog references to.</param>
    /// <returns>The scoped catalog query.</returns>
    string ScopeCatalogToDatabase(string catalogSql, string database);

    /// <summary>
    /// Applies a paged limit to a query.
    /// </summary>
    /// <param name="sql">The original query.</param>
    /// <param name="skip">Number of rows to skip.</param>
    /// <param name="take">Maximum rows to return.</param>
    /// <returns>Paged query.</returns>
    string ApplyPaging(string sql, int skip, int take);

    /// <summary>
    /// Escapes a caller-supplied literal (e.g. a raw search string from the user) for safe,
    /// literal use inside a LIKE pattern: <c>\</c>, <c>%</c>, and <c>_</c> are preceded by the
    /// backslash escape character. All three dialects written here use <c>\</c> - SQL Server, where
    /// <c>\</c> is not already special (only <c>[</c> is, which this method also escapes) so the
    /// explicit <c>ESCAPE '\'</c> clause lines up with these backslashes; PostgreSQL, whose
    /// default escape character is already <c>\</c> and which needs no such clause; and ClickHouse,
    /// whose <c>LIKE</c> also defaults to <c>\</c>.
    /// </summary>
    string EscapeLikePattern(string raw);
}
