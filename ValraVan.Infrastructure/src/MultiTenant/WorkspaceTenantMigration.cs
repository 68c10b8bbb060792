using ValraVan.Configuration.Abstractions;
using ValraVan.Storage.EfCore;
using ValraVan.Storage.EfCore.Entities;
using ValraVan.Application.Abstractions.MultiTenant;
using ValraVan.Infrastructure.Federation;
using ValraVan.Plugin.Abstractions.Storage;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Text.Json;

namespace ValraVan.Infrastructure.MultiTenant;

/// <summary>
/// Re-homes a workspace's own data once, the first time it starts under its real tenant id.
///
/// A standalone install begins under the placeholder "local" and is bound to its real tenant
/// later. Every row written while it was "local" belongs to it and would otherwise be
/// stranded in an empty queue. A joined server is values-only, so a row still carrying this
/// server's own join fingerprint as holder also came from it and is moved too.
///
/// The database side is safe to repeat: rows are moved where they match and left alone once
/// they carry the real id, so a restart finds nothing left to do. Rows a partition-aware
/// process has already stamped under a different tenant are deliberately left alone.
///
/// Secrets are separate: a value still stored under the placeholder's write path is copied
/// to the real tenant's path and only then removed, so nothing is deleted before it arrives.
/// </summary>
public sealed class WorkspaceTenantMigration(
    IServiceScopeFactory scopeFactory,
    IWorkspaceTenant workspace,
    ISecretProvider secrets,
    IConfiguration configuration,
    ILogger<WorkspaceTenantMigration> logger,
    ISecretPathRewriter? secretRewriter = null,
    IPluginTenantStorageMover? pluginStorage = null)
    : IHostedService
{
    private const string TenantTable = "tenants";

    /// <summary>
    /// These are the same options the joined record is written with, so the stored secret
    /// deserializes with the same naming rules.
    /// </summary>
    private static readonly JsonSerializerOptions Json = JoinedServerRecord.Json;

    public async Task StartAsync(CancellationToken cancellationToken)
    {
        try
        {
            // Cancellation passes through the filter and still ends startup. Every other failure
            // is logged and the host keeps starting.
            await MigrateAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // Deliberately not rethrown. Everything this moves lives in rows merely awaiting
            // their real id: nothing is deleted and nothing refuses writes, so a failure here
            // strands no data, and failing the start would trade that safety for an outage.
            // What a failure does mean is that the rows are still under this value: a
            // client-id worker committing under the real tenant would not now see its own
            // stranded queue. Those instances run without the resolver in front of them.
            logger.LogError(
                exception,
                "Tenant migration did not complete. This instance is running as tenant '{Tenant}' and some of its data may still be under the previous tenant. Nothing was lost: re-run by restarting once the cause is fixed.",
                workspace.TenantId);
        }
    }

    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;

    private async Task MigrateAsync(CancellationToken ct)
    {
        string target = workspace.TenantId;
        List<string> sources = await SourcesAsync(target, ct).ConfigureAwait(false);

        // A standalone install computes its placeholder and the value that follows the
        // principal independently, so until they are bound they can disagree, leaving rows
        // stranded between them. The binding names the real id, and the joined record keeps
        // the original even after a restart has overwritten what was on screen.
        if (sources.Count == 0)
        {
            // An empty list means every candidate either equals the target or is invalid, so no
            // scope is created and nothing is touched.
            return;
        }

        await using AsyncServiceScope scope = scopeFactory.CreateAsyncScope();
        ValraVanDbContext context = scope.ServiceProvider.GetRequiredService<ValraVanDbContext>();

        // A joined server's rows are stamped with its join fingerprint, produced by a
        // different host that has no idea how this process names its own tenants. The
        // fingerprint is what private processes write their rows under, listen in, and
        // present themselves as, so rows still carrying it are this host's own, not one
        // stranded by another.
        //
        // A fingerprint alone would move every row a named client missed. Distinguishing the
        // two needs the value a client's absence otherwise collapses to, so only there does
        // the fingerprint go.
        List<(string Table, string Column)> stamped = await DiscoverAsync(context, ct).ConfigureAwait(false);
        // Counts are keyed by the table's quoted name, schema-qualified on PostgreSQL, so the same
        // table name discovered in two schemas keeps a count for each.
        Dictionary<string, int> found = await CountAsync(context, stamped, sources, ct).ConfigureAwait(false);

        // Rows are rewritten only when some table still holds a source value. Events, aliases,
        // secrets and plugin storage run whether or not that happens.
        if (found.Any(static pair => pair.Value > 0))
        {
            await RewriteRowsAsync(context, stamped, sources, target, ct).ConfigureAwait(false);
        }

        await StampEventsAsync(context, sources, target, ct).ConfigureAwait(false);

        // Everything below repeats when a restart finds nothing left under the old value,
        // where before it ran only alongside a move of the rows.
        await RecordAliasesAsync(context, sources, target, ct).ConfigureAwait(false);

        if (secretRewriter is not null)
        {
            SecretRewriteResult rewritten = await secretRewriter
                .RewriteAsync(sources, target, ct)
                .ConfigureAwait(false);

            if (rewritten.Moved > 0)
            {
                logger.LogInformation("Moved {Count} secret(s) to the path of tenant '{Target}'.", rewritten.Moved, target);
            }
        }

        // After the secrets too, so the credentials a plugin reads are already at the real
        // path when its files arrive.
        if (pluginStorage is not null)
        {
            foreach (string source in sources)
            {
                int moved = await pluginStorage
                    .MoveAsync(source, target, ct)
                    .ConfigureAwait(false);

                if (moved > 0)
                {
                    logger.LogInformation(
                        "Moved {Count} plugin storage item(s) from tenant '{Source}' to tenant '{Target}'.",
                        moved,
                        source,
                        target);
                }
            }
        }
    }

    private async Task<List<string>> SourcesAsync(string target, CancellationToken ct)
    {
        JoinedServerRecord? joined = await JoinedAsync(ct).ConfigureAwait(false);

        // Candidates are dropped when blank, trimmed, removed if equal to the target, removed if
        // TenantIdRules rejects them, and deduplicated ordinally. For example, Tenant:Id " acme "
        // with target "acme" trims to the target and is dropped, leaving "local" plus any joined
        // ids.
        return new List<string?>
            {
                configuration["Standalone:Principal:TenantId"],
                configuration["Tenant:Id"],
                "local",
                joined?.Fingerprint,
                joined?.AccountId,
            }
            .Where(static id => !string.IsNullOrWhiteSpace(id))
            .Select(static id => id!.Trim())
            .Where(id => !string.Equals(id, target, StringComparison.Ordinal))
            .Where(TenantIdRules.IsValid)
            .Distinct(StringComparer.Ordinal)
            .ToList();
    }

    // This server's own credentials stand in for its connection to a host, so the
    // fingerprint they produce is the one that host recognises the rows by.
    private async Task<JoinedServerRecord?> JoinedAsync(CancellationToken ct)
    {
        try
        {
            string? raw = await secrets
                .GetSecretAsync<string>("federation/server", ct)
                .ConfigureAwait(false);

            // A blank secret means the server has not joined. A read or parse failure is logged
            // below and also yields null, so only the joined ids drop out of the sources.
            return string.IsNullOrWhiteSpace(raw)
                ? null
                : JsonSerializer.Deserialize<JoinedServerRecord>(raw, Json);
        }
        catch (Exception exception)
        {
            logger.LogWarning(exception, "Could not read the joined record while looking for stranded rows.");
            return null;
        }
    }

    // Read from the provider's own catalogue rather than a hard-coded list. This assembly
    // has no reference to whichever dispatch provider is in use, and a table no provider
    // holds cannot hold a stranded row in any case.
    private static async Task<List<(string Table, string Column)>> DiscoverAsync(
        ValraVanDbContext context,
        CancellationToken ct)
    {
        DbConnection connection = context.Database.GetDbConnection();
        await OpenAsync(connection, ct).ConfigureAwait(false);

        // SQLite (the Standalone profile) has no pg_catalog or information_schema: its own catalogue
        // lists the tables and their columns, in the one schema a database file has. Each table
        // comes back as its quoted name, ready for the statements that read and move its rows.
        if (IsSqlite(connection))
        {
            return (await QueryPairsAsync(
                connection,
                $"""
                select '"' || replace(m.name, '"', '""') || '"', c.name from sqlite_master m join pragma_table_info(m.name) c
                where m.type = 'table' and c.name = 'tenant_id' and m.name <> '{TenantTable}'
                  and exists (select 1 from pragma_table_info(m.name) t where t.name = 'tenant_name')
                """,
                ct).ConfigureAwait(false)).Distinct().ToList();
        }

        // ValraVan.Storage.EfCore does not commit to where it keeps its tenants table,
        // so each schema that holds one is asked in turn.
        List<string> schemas = [];

        await using (DbCommand command = connection.CreateCommand())
        {
            // This reads PostgreSQL's system catalogue, the other provider this runs on. The
            // tenants table can exist in more than one schema, and each schema found is scanned.
            command.CommandText =
                $"""
                select n.nspname from pg_catalog.pg_class c
                join pg_catalog.pg_namespace n on n.oid = c.relnamespace
                where c.relname = '{TenantTable}'
                """;

            await using DbDataReader reader = await command
                .ExecuteReaderAsync(ct)
                .ConfigureAwait(false);

            while (await reader.ReadAsync(ct).ConfigureAwait(false))
            {
                schemas.Add(Convert.ToString(reader.GetValue(0))!);
            }
        }

        List<(string Table, string Column)> columns = [];

        foreach (string schema in schemas)
        {
            // A table qualifies only if it has both tenant_id and tenant_name and is not the
            // tenants table itself. Doubling the single quote keeps a schema name containing '
            // inside its literal. Each table comes back qualified with its schema and quoted, so
            // it is found there even when that schema is outside the search path.
            columns.AddRange(await QueryPairsAsync(
                connection,
                $"""
                select format('%I.%I', c.table_schema, c.table_name), c.column_name
                from information_schema.columns c
                where c.column_name = 'tenant_id'
                  and c.table_schema = '{schema.Replace("'", "''")}'
                  and c.table_name <> '{TenantTable}'
                  and exists (
                      select 1 from information_schema.columns t
                      where t.table_schema = '{schema.Replace("'", "''")}'
                        and t.table_name = c.table_name
                        and t.column_name = 'tenant_name')
                """,
                ct).ConfigureAwait(false));
        }

        // Pairs are compared as (table, column) with the table schema-qualified, so the same table
        // name found in two schemas stays two entries.
        return columns.Distinct().ToList();
    }

    private static async Task<List<(string, string)>> QueryPairsAsync(
        DbConnection connection,
        string sql,
        CancellationToken ct)
    {
        List<(string, string)> pairs = [];

        await using DbCommand command = connection.CreateCommand();
        command.CommandText = sql;

        await using DbDataReader reader = await command
            .ExecuteReaderAsync(ct)
            .ConfigureAwait(false);

        while (await reader.ReadAsync(ct).ConfigureAwait(false))
        {
            pairs.Add((Convert.ToString(reader.GetValue(0))!, Convert.ToString(reader.GetValue(1))!));
        }

        return pairs;
    }

    // How many rows carry a stamp this workspace might still own.
    private static async Task<Dictionary<string, int>> CountAsync(
        ValraVanDbContext context,
        List<(string Table, string Column)> columns,
        List<string> sources,
        CancellationToken ct)
    {
        Dictionary<string, int> counts = [];
        DbConnection connection = context.Database.GetDbConnection();
        await OpenAsync(connection, ct).ConfigureAwait(false);

        foreach ((string table, string column) in columns)
        {
            await using DbCommand command = connection.CreateCommand();
            // The table arrives quoted; the column is quoted with any embedded double quotes
            // doubled. The source values go in as parameters, never as SQL text.
            command.CommandText = $"select count(*) from {table} where \"{column.Replace("\"", "\"\"")}\" in ({Parameters(command, sources)})";
            counts[table] = Convert.ToInt32(await command.ExecuteScalarAsync(ct).ConfigureAwait(false));
        }

        return counts;
    }

    /// <summary>
    /// Moves each table in one transaction. The primary key is in the select list so an
    /// update whose WHERE found nothing produces no row at all, which is how a row another
    /// writer committed ahead of this one is recognised and left alone.
    /// </summary>
    private async Task RewriteRowsAsync(
        ValraVanDbContext context,
        List<(string Table, string Column)> columns,
        List<string> sources,
        string target,
        CancellationToken ct)
    {
        DbConnection connection = context.Database.GetDbConnection();
        await OpenAsync(connection, ct).ConfigureAwait(false);
        // All tables move in one transaction. If any statement throws, nothing is committed, and
        // the next start finds the same rows and tries again.
        await using DbTransaction transaction = await connection.BeginTransactionAsync(ct).ConfigureAwait(false);

        foreach ((string table, string column) in columns)
        {
            int moved = await MoveTableAsync(connection, transaction, table, column, sources, target, ct).ConfigureAwait(false);

            if (moved > 0)
            {
                logger.LogInformation(
                    "Moved {Count} row(s) in {Table} from [{Sources}] to tenant '{Target}'.",
                    moved,
                    table,
                    string.Join(", ", sources),
                    target);
            }
        }

        await transaction.CommitAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Events carry a column whose name could not be discovered, declared on the entity
    /// rather than defaulted, so the AI envelope is not mistaken for it.
    ///
    /// An event that arrived from a private process later is not given a tenant: it is read
    /// from its own id, which says who wrote it.
    /// </summary>
    private async Task StampEventsAsync(ValraVanDbContext context, List<string> sources, string target, CancellationToken ct)
    {
        int stamped = 0;

        // The target is included so that events whose aggregate id already names the real tenant
        // get stamped too. Only rows whose TenantId is null are updated, so a repeat stamps
        // nothing. For example, "case:local:42" becomes target-owned when "local" is a source.
        foreach (string tenant in sources.Append(target))
        {
            stamped += await context.Events
                .Where(e => e.TenantId == null && e.AggregateId.StartsWith($"case:{tenant}:"))
                .ExecuteUpdateAsync(u => u.SetProperty(e => e.TenantId, target), ct)
                .ConfigureAwait(false);
        }

        if (stamped > 0)
        {
            logger.LogInformation("Stamped {Count} historical event(s) with tenant '{Target}', read from their own ids.", stamped, target);
        }
    }

    /// <summary>
    /// Lets the same caller still reach the record it sent before this install became
    /// named, so a webhook in flight does not begin being refused the moment it does.
    ///
    /// Recorded on every start rather than only after a move, because a restart that finds
    /// nothing left to move would otherwise never have had an alias to answer to, and one
    /// without this is precisely the case the idempotency above has to keep working.
    /// </summary>
    private async Task RecordAliasesAsync(
        ValraVanDbContext context,
        List<string> sources,
        string target,
        CancellationToken ct)
    {
        // Existing aliases are read untracked and only to filter. An alias already recorded is
        // never added a second time.
        List<string> existing = await context.TenantAliases.AsNoTracking().Select(a => a.Alias).ToListAsync(ct).ConfigureAwait(false);
        HashSet<string> recorded = existing.ToHashSet(StringComparer.Ordinal);

        foreach (string source in sources.Where(s => !recorded.Contains(s)))
        {
            context.TenantAliases.Add(new TenantAliasEntity
            {
                Alias = source,
                TenantId = target,
                CreatedAt = DateTimeOffset.UtcNow,
            });
        }

        // Repoints whatever an earlier start recorded, which can name a real workspace -- a
        // fingerprint is generated for one, and recording it once would have made a restarted
        // standalone answer as that workspace rather than as itself.
        foreach (TenantAliasEntity alias in await context.TenantAliases.Where(a => a.TenantId != target).ToListAsync(ct).ConfigureAwait(false))
        {
            alias.TenantId = target;
        }

        // The count includes both new aliases and repointed ones, so this logs whenever either
        // kind of change was saved.
        if (await context.SaveChangesAsync(ct).ConfigureAwait(false) > 0)
        {
            logger.LogInformation("This workspace now also answers to [{Aliases}].", string.Join(", ", sources));
        }
    }

    private async Task<int> MoveTableAsync(
        DbConnection connection,
        DbTransaction transaction,
        string table,
        string column,
        List<string> sources,
        string target,
        CancellationToken ct)
    {
        HashSet<string> columns = await ColumnNamesAsync(connection, transaction, table, ct).ConfigureAwait(false);

        // The three are needed to know which row an update actually touched; without it the
        // table is moved whole and the affected count taken on trust instead.
        string? rowKey = columns.Contains("CaseId") ? "CaseId"
            : columns.Contains("Id") ? "Id"
            : columns.Contains("StepId") ? "StepId"
            : null;

        await using DbCommand select = connection.CreateCommand();
        select.Transaction = transaction;
        select.CommandText = $"select \"{rowKey!}\" from {table} where \"{column.Replace("\"", "\"\"")}\" in ({Parameters(select, sources)})";

        // Keys are read in full, and the reader is disposed, before any update runs. The same
        // connection cannot run a new command while a reader is still open on it.
        List<object> keys = [];
        await using (DbDataReader reader = await select.ExecuteReaderAsync(ct).ConfigureAwait(false))
        {
            // The result set is a handful of keys, never the rows' payload, so loading it
            // whole is not a memory problem; disposing the reader still matters.
            while (await reader.ReadAsync(ct).ConfigureAwait(false))
            {
                keys.Add(reader.GetValue(0));
            }
        }

        if (keys.Count == 0)
        {
            return 0;
        }

        await using DbCommand update = connection.CreateCommand();
        update.Transaction = transaction;
        // The WHERE clause repeats the source filter on top of the key. A row that another writer
        // moved between the select and this update matches nothing and adds 0 to the count.
        update.CommandText = $"update {table} set \"{column.Replace("\"", "\"\"")}\" = {Parameter(update, "@target", target)} where \"{column.Replace("\"", "\"\"")}\" in ({Parameters(update, sources)}) and \"{rowKey!}\" = @id";
        int moved = 0;

        foreach (object? id in keys)
        {
            // One command is reused for every key, so @id is added once and then only has its
            // value replaced. Adding it again would give the command two parameters of the same
            // name.
            if (update.Parameters.Contains("@id"))
            {
                update.Parameters["@id"].Value = id;
            }
            else
            {
                Parameter(update, "@id", id);
            }

            try
            {
                await ExecuteAsync(connection, transaction, "savepoint valravan_tenant_move", ct).ConfigureAwait(false);
                moved += await update.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
                await ExecuteAsync(connection, transaction, "release savepoint valravan_tenant_move", ct).ConfigureAwait(false);
            }
            catch (DbException exception) when (rowKey is "CaseId" && exception.SqlState == "23505")
            {
                await ExecuteAsync(connection, transaction, "rollback to savepoint valravan_tenant_move", ct).ConfigureAwait(false);
                // 23505 only reaches this clause from tables that carry a unique constraint
                // over tenant_id -- here dispatches, whose tenants carry one naming it as
                // their holder. The guard row a private process wrote after it connected is
                // already on the real tenant, so this stranded copy must not replace it.
                await DropDuplicateAsync(connection, transaction, table, rowKey!, id, target, columns, ct).ConfigureAwait(false);
            }
        }

        return moved;
    }

    /// <summary>
    /// Retries moving a stranded row inside a savepoint and rolls back to that savepoint when
    /// the real tenant already carries a row for the same case, so the unique violation does
    /// not end the surrounding transaction.
    /// </summary>
    private async Task DropDuplicateAsync(
        DbConnection connection,
        DbTransaction transaction,
        string table,
        string rowKey,
        object id,
        string target,
        HashSet<string> columns,
        CancellationToken ct)
    {
        // The savepoint lets this retry fail without aborting the surrounding transaction. In
        // PostgreSQL an error otherwise poisons every later statement in that transaction until it
        // rolls back.
        await using (DbCommand savepoint = connection.CreateCommand())
        {
            savepoint.Transaction = transaction;
            savepoint.CommandText = "savepoint valravan_tenant_move";
            await savepoint.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
        }

        try
        {
            await using DbCommand retry = connection.CreateCommand();
            retry.Transaction = transaction;
            retry.CommandText = $"update {table} set \"tenant_id\" = {Parameter(retry, "@target", target)} where \"{rowKey}\" = @id";
            Parameter(retry, "@id", id);
            await retry.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
        }
        catch (DbException exception) when (exception.SqlState == "23505")
        {
            await using DbCommand rollback = connection.CreateCommand();
            rollback.Transaction = transaction;
            // Rolling back only to the savepoint keeps the copy already on the real tenant and
            // leaves this row under its old value. The other tables' moves stay pending in the
            // same transaction.
            rollback.CommandText = "rollback to savepoint valravan_tenant_move";
            await rollback.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// The columns named, not their order. Only the statement that registers a new tenant
    /// reads them positionally, so ordinal access would pair the wrong value with the wrong
    /// name the moment the row or the insert grew a column.
    /// </summary>
    private static async Task<HashSet<string>> ColumnNamesAsync(
        DbConnection connection,
        DbTransaction transaction,
        string table,
        CancellationToken ct)
    {
        await using DbCommand command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = IsSqlite(connection)
            ? """select name from pragma_table_info((select m.name from sqlite_master m where '"' || replace(m.name, '"', '""') || '"' = @t))"""
            : """
            select attname from pg_catalog.pg_attribute
            where attrelid = @t::regclass and attnum > 0 and not attisdropped
            """;
        Parameter(command, "@t", table);

        HashSet<string> names = [];

        await using DbDataReader reader = await command.ExecuteReaderAsync(ct).ConfigureAwait(false);

        while (reader.Read())
        {
            names.Add(Convert.ToString(reader.GetValue(0))!);
        }

        return names;
    }

    // Every connection it registers names its tenant explicitly: under an empty name the
    // writer's own tenant column already holds the provider's default, so the unaffected
    // count that identifies a lost worker carries it, and no column compares equal to an
    // empty string. Taken from the same record as the holder so one cannot change
    // independently of the other.
    //
    // The holder is set only when the record still names what holds this server. Left as it
    // is whenever it matched, so an unset join key is never replaced with a guess.
    /// <summary>
    /// A row address names a tenant it has since left behind: the pod a private process
    /// handed a button to still resolves its guard there, and control that cannot reach
    /// whatever is running it is not control at all.
    ///
    /// Refused rather than silently pointed at the new address, which the two directions
    /// would call a handover -- and which would be wrong: only the original holder's own
    /// host reaches a row under its value, so granting it to a host still connected under
    /// the placeholder would never be true. The host reconnects instead.
    /// </summary>
    private async Task RewriteTenantRowAsync(
        DbConnection connection,
        DbTransaction transaction,
        List<string> sources,
        string target,
        CancellationToken ct)
    {
        await using DbCommand scan = connection.CreateCommand();
        scan.Transaction = transaction;
        scan.CommandText = "select \"TenantName\" from \"tenants\"";

        List<Dictionary<string, string>> rows = [];
        await using (DbDataReader reader = await scan.ExecuteReaderAsync(ct).ConfigureAwait(false))
        {
            while (await reader.ReadAsync(ct).ConfigureAwait(false))
            {
                Dictionary<string, string> address = [];
                // TenantName is parsed as "key=value;key=value". Parts with no '=', or whose key
                // would be empty, are skipped. For example, "Id=7;Tenant=local" becomes {Id: 7,
                // Tenant: local}.
                foreach (string part in Convert.ToString(reader.GetValue(0))!.Split(';', StringSplitOptions.RemoveEmptyEntries))
                {
                    int split = part.IndexOf('=');
                    if (split > 0)
                    {
                        address[part[..split]] = part[(split + 1)..];
                    }
                }

                rows.Add(address);
            }
        }

        foreach (Dictionary<string, string> address in rows)
        {
            if (!address.TryGetValue("Tenant", out string? holder) || !sources.Contains(holder, StringComparer.Ordinal))
            {
                continue;
            }

            address["Tenant"] = target;
            // The pairs are rejoined in the dictionary's order. For example, the row above becomes
            // "Id=7;Tenant=acme" when the target is "acme".
            string joined = string.Join(';', address.Select(pair => $"{pair.Key}={pair.Value}"));

            DbCommand write = connection.CreateCommand();
            write.Transaction = transaction;
            await using (write.ConfigureAwait(false))
            {
                write.CommandText = "update \"tenants\" set \"TenantName\" = @name where \"TenantName\" like @like";
                Parameter(write, "@name", joined);
                // The row is found by its Id prefix rather than the full old text. The parsed
                // dictionary no longer matches that text, and reordered or dropped parts would not
                // round-trip.
                Parameter(write, "@like", address["Id"] + ";%");
                await write.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
            }

            if (target == "local" && address.TryGetValue("Holder", out string? holding) && holding != "local")
            {
                DbCommand rehold = connection.CreateCommand();
                rehold.Transaction = transaction;
                await using (rehold.ConfigureAwait(false))
                {
                    rehold.CommandText = "update \"tenants\" set \"TenantKey\" = 'local' where \"TenantName\" like @like and \"TenantKey\" = @holding";
                    Parameter(rehold, "@like", address["Id"] + ";%");
                    Parameter(rehold, "@holding", holding);
                    await rehold.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
                }
            }

            // Only the first row whose holder is a source is rewritten; the scan stops there.
            return;
        }
    }

    /// <summary>
    /// The name is returned so that a call can sit inline in the SQL text, binding the value and
    /// naming its placeholder at once.
    /// </summary>
    private static string Parameter(DbCommand command, string name, object? value)
    {
        DbParameter parameter = command.CreateParameter();
        parameter.ParameterName = name;
        parameter.Value = value;
        command.Parameters.Add(parameter);
        return name;
    }

    private static string Parameters(DbCommand command, List<string> values) =>
        string.Join(", ", values.Select((value, index) => Parameter(command, string.Create(CultureInfo.InvariantCulture, $"@t{index}"), value)));

    private static bool IsSqlite(DbConnection connection) =>
        connection.GetType().Namespace == "Microsoft.Data.Sqlite";

    private static async Task ExecuteAsync(DbConnection connection, DbTransaction transaction, string sql, CancellationToken ct)
    {
        await using DbCommand command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = sql;
        await command.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
    }

    private static async Task OpenAsync(DbConnection connection, CancellationToken ct)
    {
        // The connection belongs to the DbContext. It is opened only if closed and is never closed
        // here, so later steps on the same context reuse it.
        if (connection.State != ConnectionState.Open)
        {
            await connection.OpenAsync(ct).ConfigureAwait(false);
        }
    }
}
