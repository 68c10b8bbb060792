using ValraVan.Storage.Abstractions;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Migrations.Operations;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace ValraVan.Storage.EfCore;

/// <summary>
/// Applies the persistence schema before the host finishes starting.
///
/// Relational providers use this to apply pending migrations, create missing
/// tables and columns, and create the event table when it is missing.
/// </summary>
public class StorageInitializationService : IHostedService
{
    private readonly IServiceProvider _serviceProvider;
    private readonly ILogger<StorageInitializationService> _logger;

    internal const string NpgsqlProvider = "Npgsql.EntityFrameworkCore.PostgreSQL";
    internal const string SqliteProvider = "Microsoft.EntityFrameworkCore.Sqlite";

    public StorageInitializationService(IServiceProvider serviceProvider, ILogger<StorageInitializationService> logger)
    {
        _serviceProvider = serviceProvider;
        _logger = logger;
    }

    public async Task StartAsync(CancellationToken cancellationToken)
    {
        _logger.LogInformation("Storage initialization starting...");

        try
        {
            // The scope owns the DbContext resolved below; disposing it at the end of startup
            // releases the connection opened by the existence checks.
            using var scope = _serviceProvider.CreateScope();

            await InitializeRelationalAsync(scope.ServiceProvider, cancellationToken).ConfigureAwait(false);

            _logger.LogInformation("Storage initialization completed successfully");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Storage initialization failed — refusing to start on a schema that may be half-built.");
            // Rethrowing from StartAsync stops the host, so no request is served against a partly
            // built schema.
            throw; // startup SHOULD fail loud
        }
    }

    /// <summary>
    /// Relational storage. On SQLite the migrations are applied; PostgreSQL keeps its
    /// first-start creation path, then applies its migrations.
    /// </summary>
    private async Task InitializeRelationalAsync(IServiceProvider services, CancellationToken cancellationToken)
    {
        // GetService rather than GetRequiredService: a host without the context registered skips
        // initialization instead of throwing.
        var dbContext = services.GetService<ValraVanDbContext>();
        if (dbContext == null)
        {
            _logger.LogDebug("PostgreSQL DbContext not configured, skipping initialization");
            return;
        }

        try
        {
            // SQLite goes through migrations; every other provider falls through to the
            // create-if-missing path below.
            if (dbContext.Database.ProviderName == SqliteProvider)
            {
                await InitializeSqliteAsync(dbContext, cancellationToken).ConfigureAwait(false);

                // Safe on a fresh database: the drop is a no-op when the table does not exist.
                await DropInboxFacetTableAsync(dbContext, cancellationToken).ConfigureAwait(false);
                return;
            }

            _logger.LogInformation("Checking PostgreSQL schema...");

            bool eventsExists = await TableExistsAsync(dbContext, "Events", cancellationToken).ConfigureAwait(false);

            if (!eventsExists)
            {
                _logger.LogInformation("Creating PostgreSQL tables...");
                // EnsureCreatedAsync builds the whole model only when the database has no tables
                // at all, so Events missing is taken to mean a fresh database.
                await dbContext.Database.EnsureCreatedAsync(cancellationToken).ConfigureAwait(false);

                _logger.LogInformation(
                    "PostgreSQL tables created: Events={Events}",
                    eventsExists ? "exists" : "created");
            }
            else
            {
                bool snapshotsExists = await TableExistsAsync(dbContext, "focus_snapshots", cancellationToken).ConfigureAwait(false);

                // The provider check keeps this PostgreSQL DDL (JSONB, TEXT[]) away from any other
                // provider that reaches this branch.
                if (!snapshotsExists && dbContext.Database.ProviderName == NpgsqlProvider)
                {
                    _logger.LogInformation("Creating missing PostgreSQL tables...");
                    await dbContext.Database.ExecuteSqlRawAsync(@"CREATE TABLE IF NOT EXISTS focus_snapshots (
    snapshot_id VARCHAR(36) PRIMARY KEY,
    focus_key TEXT NOT NULL,
    committed_at TIMESTAMP NOT NULL,
    committed_by TEXT NOT NULL,
    summary TEXT,
    parent_snapshot VARCHAR(36),
    focus_data JSONB NOT NULL DEFAULT '{{}}',
    memories JSONB NOT NULL DEFAULT '[]',
    experience_ids TEXT[] NOT NULL DEFAULT '{{}}',
    audit_log JSONB NOT NULL DEFAULT '[]',
    tasks JSONB,
    metadata JSONB
);
CREATE INDEX IF NOT EXISTS idx_focus_snapshots_key ON focus_snapshots(focus_key);
CREATE INDEX IF NOT EXISTS idx_focus_snapshots_committed ON focus_snapshots(committed_at DESC);
CREATE INDEX IF NOT EXISTS idx_focus_snapshots_chain ON focus_snapshots(parent_snapshot);", cancellationToken).ConfigureAwait(false);

                    _logger.LogInformation("PostgreSQL table focus_snapshots created");
                }

                bool outboxExists = await TableExistsAsync(dbContext, "OutboxEntries", cancellationToken).ConfigureAwait(false);

                if (!outboxExists)
                {
                    _logger.LogInformation("Creating missing OutboxEntries table...");
                    // EnsureCreated does nothing once Events exists, so only the OutboxEntries table
                    // and its indexes are generated from the model and executed.
                    await CreateTableFromModelAsync(dbContext, "OutboxEntries", cancellationToken).ConfigureAwait(false);
                    _logger.LogInformation(
                        "PostgreSQL table OutboxEntries created");
                }

                if (snapshotsExists && outboxExists)
                {
                    _logger.LogInformation(
                        "PostgreSQL schema already initialized");
                }

                const string inboxPostgresColumns = """
                    ALTER TABLE inbox_items ADD COLUMN IF NOT EXISTS aggregate_key VARCHAR(256);
                    ALTER TABLE inbox_items ADD COLUMN IF NOT EXISTS source_url VARCHAR(2048);
                    CREATE UNIQUE INDEX IF NOT EXISTS ix_inbox_aggregate
                      ON inbox_items (tenant_id, aggregate_key)
                      WHERE aggregate_key IS NOT NULL AND parent_item_id IS NULL;

                    -- R2: the presented view cache. Nothing queries inside presented_json, so it is
                    -- text rather than jsonb; presenter_version is what the migration selects on and
                    -- DEFAULT 0 is what makes every existing row read as "never rendered".
                    ALTER TABLE inbox_items ADD COLUMN IF NOT EXISTS presented_json TEXT;
                    ALTER TABLE inbox_items ADD COLUMN IF NOT EXISTS presenter_version INTEGER NOT NULL DEFAULT 0;

                    -- The migration's own query: by content type, oldest version first. Without this
                    -- every pass is a full scan of a table that only ever has a handful of stale rows.
                    CREATE INDEX IF NOT EXISTS ix_inbox_presenter_version
                      ON inbox_items (content_type, presenter_version);

                    -- R3: a column nothing ever wrote. It was on the entity and in the mapping and had
                    -- no reader and no writer anywhere in the codebase, so it held NULL on every row
                    -- ever created — while EF still selected it on every inbox query. Inbox items are
                    -- not part of the embedding pipeline by design: the vector store holds
                    -- EXPERIENCES, and the inbox searches that collection rather than contributing to
                    -- it. The column was left over from a design that changed.
                    ALTER TABLE inbox_items DROP COLUMN IF EXISTS embedding_vector;
                    """;

                // The IF NOT EXISTS and IF EXISTS clauses make this batch idempotent, so it runs
                // on every PostgreSQL start.
                if (dbContext.Database.ProviderName == NpgsqlProvider)
                {
                    await dbContext.Database.ExecuteSqlRawAsync(inboxPostgresColumns, cancellationToken).ConfigureAwait(false);
                }
            }

            // The PostgreSQL migrations (the event sequence, legacy table drops) run on top of the
            // created schema; each is idempotent SQL, so a schema made by EnsureCreated takes them.
            if (dbContext.Database.ProviderName == NpgsqlProvider)
            {
                // The history table comes first: the migrator reads it before it creates it, and on
                // a fresh database that read fails and is logged as an error.
                await dbContext.GetService<IHistoryRepository>().CreateIfNotExistsAsync(cancellationToken).ConfigureAwait(false);
                await dbContext.Database.MigrateAsync(cancellationToken).ConfigureAwait(false);
            }

            // The SQLite branch returns before this line, so it makes its own call above.
            await DropInboxFacetTableAsync(dbContext, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to initialize the {Provider} schema", dbContext.Database.ProviderName ?? "unknown");
            throw;
        }
    }

    /// <summary>
    /// Brings a SQLite database to the current model.
    ///
    /// An empty database gets the full migration set. A database with history gets
    /// any new migrations applied. The interesting case is a populated database with
    /// no history at all — one created before migrations existed.
    ///
    /// Migrating that database would fail: every old <c>ALTER TABLE ADD COLUMN</c>
    /// fails with "duplicate column name". Instead the missing history is
    /// reconstructed from the migrations themselves.
    /// </summary>
    private async Task InitializeSqliteAsync(ValraVanDbContext dbContext, CancellationToken cancellationToken)
    {
        var pending = (await dbContext.Database.GetPendingMigrationsAsync(cancellationToken).ConfigureAwait(false)).ToArray();

        // No pending migrations means history already matches the assembly, whatever tables exist.
        if (pending.Length == 0)
        {
            _logger.LogInformation("SQLite schema is up to date");
            return;
        }

        bool hasTables = await TableExistsAsync(dbContext, "Events", cancellationToken).ConfigureAwait(false);

        // Events is the marker table: without it the database is treated as empty and migrated
        // from scratch.
        if (!hasTables)
        {
            _logger.LogInformation("Applying {Count} SQLite migration(s)", pending.Length);
            await dbContext.Database.MigrateAsync(cancellationToken).ConfigureAwait(false);
            _logger.LogInformation("SQLite schema created from migrations");
            return;
        }

        var history = await dbContext.Database.GetAppliedMigrationsAsync(cancellationToken).ConfigureAwait(false);

        // Any history row means the database was built by migrations, so normal migration is
        // trusted.
        if (history.Any())
        {
            _logger.LogInformation("Applying {Count} new SQLite migration(s)", pending.Length);
            await dbContext.Database.MigrateAsync(cancellationToken).ConfigureAwait(false);
            return;
        }

        var (baselineable, mustRun) = await SplitBaselineableAsync(dbContext, pending, cancellationToken).ConfigureAwait(false);

        _logger.LogWarning(
            "SQLite schema exists with no migration history (created before migrations were introduced). Baselining {Count} migration(s) the schema can vouch for.",
            baselineable.Count);

        // History is written before MigrateAsync so that the later call runs only the migrations
        // in mustRun.
        await BaselineAsync(dbContext, baselineable, cancellationToken).ConfigureAwait(false);

        if (mustRun.Count > 0)
        {
            _logger.LogInformation(
                "Applying {Count} migration(s) baselining cannot stand in for: {Ids}",
                mustRun.Count, string.Join(", ", mustRun));
            // MigrateAsync applies everything still absent from history, which here is exactly
            // mustRun.
            await dbContext.Database.MigrateAsync(cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Works out which pending migrations the on-disk schema can vouch for, so a
    /// history-less database can be baselined instead of migrated.
    ///
    /// A migration that fails the test is one whose <c>Up</c> would crash on what is
    /// already there — a duplicate <c>ALTER</c> — so it has to genuinely run.
    ///
    /// <c>ActiveProvider</c> has to be set: migration classes branch on the active
    /// provider, and without it they fall through to PostgreSQL defaults whose
    /// expressions SQLite rejects.
    /// Inspects the migration itself, not the model snapshot: the snapshot is already
    /// the target shape and proves nothing about the database.
    /// </summary>
    private async Task<(IReadOnlyList<string> Baselineable, IReadOnlyList<string> MustRun)> SplitBaselineableAsync(
        ValraVanDbContext dbContext, IReadOnlyList<string> pending, CancellationToken cancellationToken)
    {
        var assembly = dbContext.GetService<IMigrationsAssembly>();
        string activeProvider = dbContext.GetService<IDatabaseProvider>().Name;

        var modelTables = dbContext.Model.GetEntityTypes()
            .Select(t => t.GetTableName())
            .Where(n => n != null)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        var baselineable = new List<string>();
        var mustRun = new List<string>();

        foreach (var id in pending)
        {
            // An id with no migration type cannot be inspected and goes to mustRun.
            bool canBaseline = assembly.Migrations.TryGetValue(id, out var type);
            var satisfied = new List<string>();
            var missing = new List<string>();

            if (canBaseline)
            {
                // Passing the active provider lets provider-branching migration code emit SQLite
                // operations.
                var migration = assembly.CreateMigration(type!, activeProvider);
                bool unrecognised = false;

                foreach (var operation in migration.UpOperations)
                {
                    bool present;
                    switch (operation)
                    {
                        case CreateTableOperation create:
                        {
                            string what = $"table {create.Name}";
                            // A table outside the current model counts as present, since it cannot
                            // be checked against the model; the same rule applies to columns and
                            // indexes below.
                            present = !modelTables.Contains(create.Name) ||
                                      await TableExistsAsync(dbContext, create.Name, cancellationToken).ConfigureAwait(false);
                            (present ? satisfied : missing).Add(what);
                            break;
                        }
                        case AddColumnOperation addColumn:
                        {
                            string what = $"column {addColumn.Table}.{addColumn.Name}";
                            present = !modelTables.Contains(addColumn.Table) ||
                                      await ColumnExistsAsync(dbContext, addColumn.Table, addColumn.Name, cancellationToken).ConfigureAwait(false);
                            (present ? satisfied : missing).Add(what);
                            break;
                        }
                        case CreateIndexOperation createIndex:
                        {
                            string what = $"index {createIndex.Name}";
                            present = !modelTables.Contains(createIndex.Table) ||
                                      await IndexExistsAsync(dbContext, createIndex.Name, cancellationToken).ConfigureAwait(false);
                            (present ? satisfied : missing).Add(what);
                            break;
                        }
                        case SqlOperation:
                            // Arbitrary SQL has no structure to test, so it is skipped.
                            continue;
                        default:
                            // Any other operation, such as a rename or a drop, makes the whole
                            // migration unverifiable.
                            unrecognised = true;
                            continue;
                    }
                }

                // Anything this does not recognise is unverifiable, so it must not
                // be waved through on the checks it does understand.
                canBaseline = !unrecognised && missing.Count == 0 && satisfied.Count > 0;
            }

            // A migration that is part-present is the dangerous case: running it would
            // fail partway on the parts that already exist, and baselining it would
            // record objects as applied that were never created. Say so plainly.
            if (satisfied.Count > 0 && missing.Count > 0)
            {
                _logger.LogError(
                    "Migration {Migration} is PARTIALLY applied and cannot be reconciled automatically. Present: {Present}. Missing: {Missing}. Running it would fail on the parts that already exist; baselining it would record the missing parts as done. Apply the missing objects by hand, or drop the present ones so the migration can run whole.",
                    id, string.Join(", ", satisfied), string.Join(", ", missing));
            }

            (canBaseline ? baselineable : mustRun).Add(id);
        }

        return (baselineable, mustRun);
    }

    /// <summary>
    /// Back-fills <c>__EFMigrationsHistory</c> so that later <c>MigrateAsync</c> calls
    /// have a history to work from. Rows are written only for migrations the schema
    /// was proven to contain, which means nothing is claimed that is not true.
    /// </summary>
    private static async Task BaselineAsync(ValraVanDbContext dbContext, IReadOnlyList<string> migrationIds, CancellationToken cancellationToken)
    {
        await dbContext.Database.ExecuteSqlRawAsync(@"CREATE TABLE IF NOT EXISTS ""__EFMigrationsHistory"" (
    ""MigrationId"" TEXT NOT NULL CONSTRAINT ""PK___EFMigrationsHistory"" PRIMARY KEY,
    ""ProductVersion"" TEXT NOT NULL
);", cancellationToken).ConfigureAwait(false);

        // The history row records the running EF Core assembly version, with a fixed fallback when
        // the version is unavailable.
        string version = typeof(DbContext).Assembly.GetName().Version?.ToString() ?? "10.0.0";

        foreach (var id in migrationIds)
        {
            // INSERT OR IGNORE leaves an existing row alone, so a repeated baseline does not fail
            // on the primary key.
            await dbContext.Database.ExecuteSqlRawAsync(
                @"INSERT OR IGNORE INTO ""__EFMigrationsHistory"" (""MigrationId"", ""ProductVersion"")
VALUES ({0}, {1});", [id, version], cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Provider-aware structural checks. SQLite has no <c>information_schema</c>, so the
    /// SQLite answers come from <c>pragma_table_info</c> and <c>sqlite_master</c>.
    /// </summary>
    private static Task<bool> ColumnExistsAsync(DbContext context, string tableName, string columnName, CancellationToken cancellationToken)
    {
        // PostgreSQL is checked in the public schema only; a table in another schema reads as
        // absent.
        string? sql = context.Database.ProviderName switch
        {
            NpgsqlProvider => "SELECT EXISTS (SELECT FROM information_schema.columns WHERE table_schema = 'public' AND table_name = @p0 AND column_name = @p1)",
            SqliteProvider => "SELECT EXISTS (SELECT 1 FROM pragma_table_info(@p0) WHERE name = @p1)",
            _ => null
        };

        return ExistsAsync(context, sql, [tableName, columnName], cancellationToken);
    }

    private static Task<bool> IndexExistsAsync(DbContext context, string indexName, CancellationToken cancellationToken)
    {
        string? sql = context.Database.ProviderName switch
        {
            NpgsqlProvider => "SELECT EXISTS (SELECT FROM pg_indexes WHERE schemaname = 'public' AND indexname = @p0)",
            SqliteProvider => "SELECT EXISTS (SELECT 1 FROM sqlite_master WHERE type = 'index' AND name = @p0)",
            _ => null
        };

        return ExistsAsync(context, sql, [indexName], cancellationToken);
    }

    private static async Task<bool> ExistsAsync(DbContext context, string? sql, string[] values, CancellationToken cancellationToken)
    {
        if (sql == null)
        {
            // An unknown provider reports the object as absent.
            return false;
        }

        var connection = context.Database.GetDbConnection();
        // The connection is left open for the context to reuse; it is closed when the context is
        // disposed.
        if (connection.State != System.Data.ConnectionState.Open)
        {
            await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
        }

        using var command = connection.CreateCommand();
        command.CommandText = sql;
        for (int i = 0; i < values.Length; i++)
        {
            var p = command.CreateParameter();
            p.ParameterName = "@p" + i;
            p.Value = values[i];
            command.Parameters.Add(p);
        }

        var result = await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
        // The scalar is bool on PostgreSQL and an integer on SQLite, so both shapes are accepted.
        return result switch
        {
            bool b => b,
            long l => l > 0,
            int i => i > 0,
            _ => false
        };
    }

    /// <summary>
    /// Retires the inbox's facet table.
    ///
    /// Provider-aware like the rest of this service, and only for PostgreSQL and
    /// SQLite. Any other provider is skipped explicitly rather than by accident.
    /// </summary>
    private static async Task DropInboxFacetTableAsync(DbContext dbContext, CancellationToken cancellationToken)
    {
        // ProviderName is assumed non-null; with a null name the comparisons below return early.
        string provider = dbContext.Database.ProviderName!;
        if (provider != NpgsqlProvider && provider != SqliteProvider)
            return;

        // IF EXISTS keeps this idempotent on the repeat starts a host performs.
        await dbContext.Database.ExecuteSqlRawAsync(
            "DROP TABLE IF EXISTS inbox_item_facets;", cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Provider-aware table check. PostgreSQL and SQLite do not share a system catalog
    /// (<c>information_schema</c> vs <c>sqlite_master</c>), so the query has to follow
    /// the provider. Any other provider answers <c>false</c>, which makes first start
    /// create the base schema against that provider.
    /// </summary>
    private static async Task<bool> TableExistsAsync(DbContext context, string tableName, CancellationToken cancellationToken)
    {
        string? sql = context.Database.ProviderName switch
        {
            NpgsqlProvider => "SELECT EXISTS (SELECT FROM information_schema.tables WHERE table_schema = 'public' AND table_name = @tableName)",

            SqliteProvider => "SELECT EXISTS (SELECT 1 FROM sqlite_master WHERE type = 'table' AND name = @tableName)",

            _ => null
        };

        if (sql == null)
        {
            return false;
        }

        var connection = context.Database.GetDbConnection();
        if (connection.State != System.Data.ConnectionState.Open)
        {
            await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
        }

        using var command = connection.CreateCommand();
        command.CommandText = sql;
        var param = command.CreateParameter();
        param.ParameterName = "@tableName";
        param.Value = tableName;
        command.Parameters.Add(param);

        var result = await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
        return result switch
        {
            bool b => b,
            long l => l > 0,
            int i => i > 0,
            _ => false
        };
    }

    private static async Task CreateTableFromModelAsync(DbContext context, string tableName, CancellationToken cancellationToken)
    {
        var model = context.GetService<IDesignTimeModel>().Model;
        var operations = context.GetService<IMigrationsModelDiffer>()
            .GetDifferences(null, model.GetRelationalModel())
            .Where(o => (o is CreateTableOperation t && t.Name == tableName)
                     || (o is CreateIndexOperation i && i.Table == tableName))
            .ToList();
        var commands = context.GetService<IMigrationsSqlGenerator>().Generate(operations, model);
        await context.GetService<IMigrationCommandExecutor>()
            .ExecuteNonQueryAsync(commands, context.GetService<IRelationalConnection>(), cancellationToken)
            .ConfigureAwait(false);
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        return Task.CompletedTask;
    }
}
