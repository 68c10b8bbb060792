/*
 * Abstract base for the SQL dialects, implementing ISqlDialect by leaving almost every member
 * abstract. The exception is ScopeCatalogToDatabase, which returns its input unchanged unless a
 * dialect overrides it. It also provides ValidateIdentifier, which dialects call on names and
 * filters before building SQL text, so a failing value stops the query with an ArgumentException.
 */
using global::System;
using global::System.Data.Common;
using global::System.Text.RegularExpressions;

namespace ValraVan.Plugin.SqlExplorer.Dialects;

/// <summary>
/// Abstract dialect base providing common parameter helpers and validation.
/// </summary>
public abstract partial class DialectBase : ISqlDialect
{
    public abstract string ProviderName { get; }
    public abstract DbConnection CreateConnection(string connectionString);
    public abstract string GetTablesQuery(string schemaFilter, string? namePattern = null);
    public abstract string GetColumnsQuery(string tableName, string schemaName);
    public abstract string GetSchemaOverviewQuery();
    public abstract string WrapExplain(string sql);
    public abstract string ApplyRowLimit(string sql, int limit);

    public abstract string GetDatabasesQuery();
    public abstract string GetViewsQuery(string schemaFilter, string? namePattern = null);
    public abstract string GetProceduresQuery(string schemaFilter, string name, string? namePattern = null);
    public abstract string GetFunctionsQuery(string schemaFilter, string name, string? namePattern = null);
    public abstract string GetIndexesQuery(string tableName, string schemaName);
    public abstract string GetRelationshipsQuery(string tableName, string schemaName);
    public abstract string GetTriggersQuery(string tableName, string schemaName);
    public abstract string GetSearchQuery(string pattern, string schemaFilter);
    public abstract string GetDefinitionQuery(string kind, string schemaFilter);
    public abstract string ApplyPaging(string sql, int skip, int take);
    public abstract string EscapeLikePattern(string raw);

    /// <summary>
    /// Matches any ASCII control character from U+0000 to U+001F; the GeneratedRegex attribute
    /// supplies this partial method's body.
    /// </summary>
    [GeneratedRegex(@"[\x00-\x1F]")]
    private static partial Regex ControlCharPattern();

    /// <summary>
    /// By default the catalog query is kept as is, and the database argument is ignored.
    /// </summary>
    public virtual string ScopeCatalogToDatabase(string catalogSql, string database)
        => catalogSql;

    /// <summary>
    /// Null and empty values pass. Values longer than 256 characters, or containing a control
    /// character such as tab or newline, throw. Quotes and other punctuation are not checked.
    /// </summary>
    protected static void ValidateIdentifier(string? value)
    {
        if (value is not null &&
            (value.Length > 256 || ControlCharPattern().IsMatch(value)))
            throw new ArgumentException($"Invalid identifier: '{value}'.");
    }
}
