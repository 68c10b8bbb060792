using System.Collections.Concurrent;
using System.Data;
using ValraVan.Storage.Abstractions;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;

namespace ValraVan.Plugin.SDK.Storage;

/// <summary>
/// Builds <see cref="DbContextOptions{TContext}"/> for the relational store a plugin has been
/// handed, whatever provider the administrator selected.
/// </summary>
/// <remarks>
/// On SQLite the options also carry the plugin's SQLite conventions and the interceptor that
/// advances the manual concurrency tokens. SQLite also needs write-ahead logging, which its
/// connection strings do not carry; <see cref="EnsureSchema"/> switches it on.
/// </remarks>
public static partial class PluginDbContextOptions
{
    /// <summary>
    /// The provider name EF Core reports for a SQLite database.
    /// </summary>
    private const string SqliteProvider = "Microsoft.EntityFrameworkCore.Sqlite";

    /// <summary>
    /// Which databases have already had their schema brought up to date in this process, keyed by
    /// connection string.
    /// </summary>
    /// <remarks>
    /// Checking the schema reads each existing table's columns back out; doing that once per
    /// database keeps it off every later call.
    /// </remarks>
    private static readonly ConcurrentDictionary<string, bool> Initialised =
        new(StringComparer.Ordinal);
    /// <summary>
    /// One gate for every database in the process, so the first schema build of one store also
    /// waits for another's. The scope is held until EnsureSchema returns.
    /// </summary>
    private static readonly Lock InitialisationGate = new();

    /// <summary>
    /// Returns the builder rather than built options, so the caller can add its own configuration
    /// before reading Options. Null or blank arguments throw for either provider.
    /// </summary>
    public static DbContextOptionsBuilder<TContext> For<TContext>(
        IPluginRelationalStore store,
        string migrationsAssembly) where TContext : DbContext
    {
        ArgumentNullException.ThrowIfNull(store);
        ArgumentException.ThrowIfNullOrWhiteSpace(migrationsAssembly);

        var builder = new DbContextOptionsBuilder<TContext>();

        switch (store.Provider)
        {
            case PluginRelationalProvider.PostgreSql:
                // Only PostgreSQL gets a migrations assembly; a SQLite schema comes from
                // EnsureSchema instead.
                builder.UseNpgsql(store.CreateConnection(), o => o.MigrationsAssembly(migrationsAssembly));
                break;
            case PluginRelationalProvider.Sqlite:
                builder.UseSqlite(store.CreateConnection());
                ((IDbContextOptionsBuilderInfrastructure)builder).AddOrUpdateExtension(new PluginSqliteOptionsExtension());
                builder.AddInterceptors(new PluginSqliteConcurrencyInterceptor());
                break;
            default:
                throw new NotSupportedException(
                    $"Plugin relational provider '{store.Provider}' is not supported by this SDK.");
        }

        return builder;
    }

    /// <summary>
    /// Brings the target database up to date with the entity model before queries run against it.
    /// </summary>
    /// <remarks>
    /// The schema of an empty database is created from the model; an existing one is evolved one
    /// additive column at a time by the branch below, and a change that is not additive is refused
    /// rather than reshaped.
    /// </remarks>
    public static void EnsureSchema(DbContext context)
    {
        ArgumentNullException.ThrowIfNull(context);

        // Only SQLite databases are brought up to date here.
        if (!string.Equals(context.Database.ProviderName, SqliteProvider, StringComparison.Ordinal))
        {
            return;
        }

        // Per database, not per plugin. A process holds several stores, each with its own
        // file, and one database's schema is no evidence about another's.
        var connection = context.Database.GetConnectionString();
        // A blank connection string skips everything, including write-ahead logging. The cache key
        // is the exact string, so two spellings of the same file are each checked once.
        if (string.IsNullOrEmpty(connection) || Initialised.ContainsKey(connection))
        {
            return;
        }

        using var scope = InitialisationGate.EnterScope();

        // Once more inside the gate: two callers can both pass the check above before either
        // has finished building the schema.
        if (Initialised.ContainsKey(connection))
        {
            return;
        }

        // SQLite stores WAL mode in the database file, so setting it once per process also covers
        // later connections. The mode actually granted is not read back.
        EnableWriteAheadLogging(context);

        // Counts every table, SQLite's own included; only a file with no tables at all counts as
        // new.
        if (context.Database.SqlQuery<int>(
                $"SELECT COUNT(*) AS Value FROM sqlite_master WHERE type = 'table'").AsEnumerable().FirstOrDefault() == 0)
        {
            // The whole model's DDL runs as one batch.
            context.Database.ExecuteSqlRaw(context.Database.GenerateCreateScript());
        }
        else
        {
            // Throws when the gap is not additive. The database is then left unmarked, so the next
            // call checks it again.
            CloseTheGapOrSaySo(context);
        }

        Initialised[connection] = true;
    }

    /// <summary>
    /// Switches the database to write-ahead logging before the schema is created or checked.
    /// </summary>
    private static void EnableWriteAheadLogging(DbContext context)
    {
        var connection = context.Database.GetDbConnection();
        // The connection is left as it was found: it is closed again only if it was opened here.
        var opened = connection.State != ConnectionState.Open;

        if (opened)
        {
            connection.Open();
        }

        try
        {
            using var command = connection.CreateCommand();
            command.CommandText = "PRAGMA journal_mode=WAL";
            command.ExecuteScalar();
        }
        finally
        {
            if (opened)
            {
                connection.Close();
            }
        }
    }

    /// <summary>
    /// Adds the columns the model expects and an existing table lacks, as long as each can be
    /// added in place: it is nullable or has a default. Missing tables and NOT NULL columns
    /// without a default are not additive; they are reported together and stop startup with
    /// the change named.
    /// </summary>
    private static void CloseTheGapOrSaySo(DbContext context)
    {
        var existing = ReadSchema(context);
        var missingTables = new List<string>();
        var refused = new List<string>();

        foreach (var entityType in context.Model.GetEntityTypes())
        {
            // An entity type without a table name has no table to compare, so it is skipped.
            var tableName = entityType.GetTableName();

            if (string.IsNullOrEmpty(tableName))
            {
                continue;
            }

            if (!existing.TryGetValue(tableName, out var columns))
            {
                // Missing tables are collected, not created; a single one is enough to stop
                // startup.
                missingTables.Add(tableName);
                continue;
            }

            foreach (var property in entityType.GetProperties())
            {
                var columnName = property.GetColumnName();

                if (columns.Contains(columnName))
                {
                    continue;
                }

                // SQLite refuses ADD COLUMN for a NOT NULL column with no default, so this is
                // reported instead of attempted.
                if (!property.IsNullable && property.GetDefaultValue() is null && property.GetDefaultValueSql() is null)
                {
                    refused.Add($"{tableName}.{columnName} (NOT NULL with no default)");
                    continue;
                }

                var nullability = property.IsNullable ? "NULL" : "NOT NULL";
                // A property with no declared column type is added as TEXT.
                var declaredType = property.GetColumnType() ?? "TEXT";

                // The DDL below goes through the unparameterised ExecuteSqlRaw overload, because
                // DDL cannot be parameterised. The names come from the plugin's own compiled
                // model, and each name and type must pass the allow-list before it is concatenated,
                // so anything unexpected stops startup here rather than reaching the database. A
                // default goes in as the model's SQL or as the type mapping's own literal.
                Identifier(tableName);
                Identifier(columnName);
                // The type passes the same check, so a type such as "NUMERIC(18, 2)" is accepted.
                Identifier(declaredType);

                var defaultSql = property.GetDefaultValueSql();
                var defaultClause = defaultSql is not null
                    ? $" DEFAULT ({defaultSql})"
                    : property.GetDefaultValue() is { } defaultValue
                        ? $" DEFAULT {property.GetRelationalTypeMapping().GenerateSqlLiteral(defaultValue)}"
                        : "";

                // For example: ALTER TABLE "Notes" ADD COLUMN "Tag" TEXT NULL.
                var addition = $"ALTER TABLE \"{tableName}\" ADD COLUMN \"{columnName}\" {declaredType} {nullability}{defaultClause}";
#pragma warning disable EF1002
                // Each column is its own statement with no enclosing transaction, so columns added
                // before a failure stay added.
                context.Database.ExecuteSqlRaw(addition);
#pragma warning restore EF1002
                columns.Add(columnName);
            }
        }

        // Missing tables and refused columns are reported together in one exception.
        if (missingTables.Count > 0)
        {
            refused.Add("missing tables: " + string.Join(", ", missingTables));
        }

        if (refused.Count == 0)
        {
            return;
        }

        var location = context.Database.GetConnectionString();

        throw new InvalidOperationException(
            $"The plugin database at '{location}' does not match this " +
            $"version of the plugin and cannot be updated in place: {string.Join("; ", refused)}. " +
            "SQLite plugin schemas are created from the model and evolved additively; this change is not additive. " +
            "Back the file up and remove it to be recreated, or migrate it by hand.");
    }

    /// <summary>
    /// Refuses a string that is not safe to concatenate into DDL issued with raw SQL, which cannot
    /// parameterise an identifier. Table and column names here come from the plugin's own
    /// EF Core model, so they are not user input, but the constraint is enforced anyway: the
    /// executed statement cannot be built without passing this allow-list.
    /// </summary>
    private static void Identifier(string value)
    {
        foreach (var c in value)
        {
            // A double quote never passes, so the quoting in the DDL cannot be closed early.
            // char.IsLetterOrDigit also accepts non-ASCII letters, and an empty string passes.
            if (!char.IsLetterOrDigit(c) && c != '_' && c != ' ' && c != '(' && c != ')' && c != ',')
            {
                throw new InvalidOperationException(
                    $"'{value}' is not a usable SQL identifier or type name; refusing to build DDL from it.");
            }
        }
    }

    /// <summary>
    /// Reads each existing table's columns, so the additive branch above can tell what is
    /// already there from what the compiled model expects to be there.
    /// </summary>
    private static Dictionary<string, HashSet<string>> ReadSchema(DbContext context)
    {
        // Table and column names are matched case-insensitively at both levels, as SQLite matches
        // its identifiers.
        var shape = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
        var connection = context.Database.GetDbConnection();
        var opened = connection.State != ConnectionState.Open;

        if (opened)
        {
            connection.Open();
        }

        try
        {
            // The table names are read first, and that reader is closed before each table's
            // columns are read.
            var tables = new List<string>();

            using (var command = connection.CreateCommand())
            {
                command.CommandText =
                    "SELECT name FROM sqlite_master WHERE type = 'table' AND name NOT LIKE 'sqlite_%'";

                using var reader = command.ExecuteReader();

                while (reader.Read())
                {
                    // SQLite's internal tables are left out here, although the empty-database
                    // count includes them.
                    tables.Add(reader.GetString(0));
                }
            }

            foreach (var table in tables)
            {
                var columns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                using var command = connection.CreateCommand();
                command.CommandText = $"PRAGMA table_info(\"{table.Replace("\"", "\"\"")}\")";

                using var reader = command.ExecuteReader();

                while (reader.Read())
                {
                    // Column 1 of table_info is the column name.
                    columns.Add(reader.GetString(1));
                }

                shape[table] = columns;
            }
        }
        finally
        {
            if (opened)
            {
                connection.Close();
            }
        }

        return shape;
    }
}
