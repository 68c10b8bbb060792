using System.Data;
using System.Data.Common;
using System.Text.Json;
using ValraVan.Configuration.Abstractions;
using ValraVan.Application.Abstractions.MultiTenant;
using ValraVan.Plugin.Abstractions.Storage;
using ValraVan.Storage.EfCore;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace ValraVan.Infrastructure.MultiTenant;

/// <summary>
/// Re-files this instance's user under the joined account when the user id
/// changed, instead of leaving the data behind under the id configured at
/// <c>Standalone:Principal:UserId</c> or adopted in an earlier run.
///
/// Sources are the id saved under <see cref="AdoptedPath"/> and the configured
/// id. Plugin-owned state is moved only once the host has started.
/// </summary>
public sealed partial class UserIdentityMigration : IHostedService
{
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly IWorkspaceTenant _workspace;
    private readonly IJoinedAccount _account;
    private readonly IConfiguration _configuration;
    private readonly ILogger<UserIdentityMigration> _logger;
    private readonly ISecretProvider? _secrets;
    private readonly ISecretPathRewriter? _secretRewriter;
    private readonly IEnumerable<IPluginUserStorageMover>? _pluginMovers;
    private readonly IHostApplicationLifetime? _lifetime;

    /// <summary>
    /// Where the id this instance proved by migrating lives, so a start it could
    /// not finish is retried under the id it already knows is right instead of
    /// deriving one again.
    /// </summary>
    public const string AdoptedPath = "identity/adopted-user";

    public UserIdentityMigration(
        IServiceScopeFactory scopeFactory,
        IWorkspaceTenant workspace,
        IJoinedAccount account,
        IConfiguration configuration,
        ILogger<UserIdentityMigration> logger,
        ISecretProvider? secrets = null,
        ISecretPathRewriter? secretRewriter = null,
        IEnumerable<IPluginUserStorageMover>? pluginMovers = null,
        IHostApplicationLifetime? lifetime = null)
    {
        _scopeFactory = scopeFactory;
        _workspace = workspace;
        _account = account;
        _configuration = configuration;
        _logger = logger;
        _secrets = secrets;
        _secretRewriter = secretRewriter;
        _pluginMovers = pluginMovers;
        _lifetime = lifetime;
    }

    public async Task StartAsync(CancellationToken cancellationToken)
    {
        try
        {
            await MigrateAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogError(ex, "User identity migration did not complete. Some data may still be filed under the previous user id. "
                + "Nothing was lost: restart once the cause is fixed.");
        }
    }

    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;

    private async Task MigrateAsync(CancellationToken ct)
    {
        // This instance adopts the joined account's id as its user id.
        string? target = _account.AccountId?.Trim();
        // There is no joined account, so this instance stays on its local id and nothing is read
        // or written.
        if (string.IsNullOrWhiteSpace(target))
        {
            return;
        }

        // An invalid id is rejected before any path or key is built from it. Both of those
        // concatenate the id without escaping it.
        if (!TenantIdRules.IsValid(target))
        {
            _logger.LogError("The server's account id is not usable as a storage key, so this instance is staying on its local user id. Nothing was moved.");
            return;
        }

        // The sources never include the target itself. An empty list means the data is already
        // filed under the account id, so nothing is logged or written, and later starts return
        // here.
        var sources = await SourcesAsync(target, ct).ConfigureAwait(false);
        if (sources.Count == 0)
        {
            return;
        }

        _logger.LogInformation("Adopting the joined account as this instance's user id. Moving anything filed under {Count} previous id(s).", sources.Count);

        // Rows, then secrets, then embedded keys, in that order. RenameEmbeddedKeysAsync reads the
        // attribute map at the target path, so the secret rewrite has to have carried it there
        // first.
        int moved = await MoveRowsAsync(sources, target, ct).ConfigureAwait(false);
        int secretsMoved = await MoveSecretsAsync(sources, target, ct).ConfigureAwait(false);
        int embedded = await RenameEmbeddedKeysAsync(sources, target, ct).ConfigureAwait(false);
        if (_secrets is not null)
        {
            // Recorded before plugin state is moved, so a later start retries
            // under this id.
            await _secrets.SetSecretAsync(AdoptedPath, target, ct).ConfigureAwait(false);
        }
        _logger.LogInformation(
            "This instance now files data under the joined account. {Rows} row(s), {Secrets} secret(s) and {Embedded} embedded key(s) moved.",
            moved, secretsMoved, embedded);

        // This runs only after the adopted id has been recorded. A plugin failure therefore leaves
        // the next start retrying with that id as a source, and the configured id is still
        // included as well.
        ScheduleAfterStart(sources, target);
    }

    private void ScheduleAfterStart(List<string> sources, string target)
    {
        if (_lifetime is null)
        {
            // No host lifetime to wait on, so plugin state is moved now.
            MovePluginStateAsync(sources, target, CancellationToken.None).GetAwaiter().GetResult();
            return;
        }

        // Plugin movers run on the thread pool after the host has started, so a slow plugin does
        // not hold up StartAsync. Their failures are logged here, because nothing awaits this
        // task.
        _lifetime.ApplicationStarted.Register(() => _ = Task.Run(async () =>
        {
            try
            {
                await MovePluginStateAsync(sources, target, CancellationToken.None).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Plugin-owned records were not re-pointed. They still name the previous identity; restarting retries.");
            }
        }));
    }

    /// <summary>
    /// Lets each registered plugin re-point the records it keys by user. A plugin
    /// that fails is logged and the rest continue.
    /// </summary>
    private async Task<int> MovePluginStateAsync(List<string> sources, string target, CancellationToken ct)
    {
        var movers = _pluginMovers?.ToList() ?? [];
        if (movers.Count == 0)
        {
            // Expected when no plugin keys anything by user.
            _logger.LogInformation("No plugin identity movers are registered, so no plugin-owned records were re-pointed. That is expected when no plugin keys anything by user.");
            return 0;
        }

        int total = 0;
        foreach (var mover in movers)
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                total += await mover.MoveAsync(sources, target, _workspace.TenantId, ct).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _logger.LogWarning(ex, "The {Plugin} plugin could not re-point its records; they still name the previous identity and the rest of the migration continued.", mover.PluginKey);
            }
        }
        return total;
    }

    /// <summary>
    /// The attribute map is the one stored value kept under the account's path
    /// that is addressed by key rather than by path, so a path rewrite moves it
    /// without moving the keys inside it. Rewritten as one document under its own
    /// path, after <see cref="MoveSecretsAsync"/> has carried across whatever this
    /// instance already accepted under the account id.
    /// </summary>
    private async Task<int> RenameEmbeddedKeysAsync(List<string> sources, string target, CancellationToken ct)
    {
        if (_secrets is null)
        {
            return 0;
        }

        const string container = "standalone/users";
        string attributesPath = container + "/" + target + "/attributes";
        Dictionary<string, string>? attributes;
        try
        {
            attributes = await _secrets.GetSecretAsync<Dictionary<string, string>>(attributesPath, ct).ConfigureAwait(false);
        }
        catch (JsonException ex)
        {
            _logger.LogWarning(ex, "The user attribute map could not be read, so it was left alone.");
            return 0;
        }

        if (attributes is null || attributes.Count == 0)
        {
            return 0;
        }

        int renamed = 0;
        var rewritten = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var (key, raw) in attributes)
        {
            string next = key;
            foreach (var source in sources)
            {
                string prefix = source + "\u001F";
                if (key.StartsWith(prefix, StringComparison.Ordinal))
                {
                    next = target + '\u001F' + key[prefix.Length..];
                    renamed++;
                    break;
                }
            }

            // An empty value is kept only under its own key; a non-empty value
            // already filed under the new key is the accepted value.
            if (raw.Length != 0 || string.Equals(next, key, StringComparison.Ordinal))
            {
                // Whichever entry reaches a key first wins, unless it is empty, in which case a
                // later non-empty value replaces it, or a non-empty value under its own key follows,
                // which always replaces it. So with two sources, the order of the map decides which
                // renamed non-empty value survives.
                if (!rewritten.TryGetValue(next, out var existing) || existing.Length == 0
                    || (raw.Length != 0 && string.Equals(next, key, StringComparison.Ordinal)))
                {
                    rewritten[next] = raw;
                }
            }
        }

        // The map is written back only when a key was renamed. When nothing matched, the stored
        // document is left byte for byte as it was.
        if (renamed > 0)
        {
            await _secrets.SetSecretAsync(attributesPath, rewritten, ct).ConfigureAwait(false);
        }

        return renamed;
    }

    /// <summary>
    /// Every previous id this instance was filed under: the configured id and the
    /// id adopted in an earlier run, without the target itself.
    /// </summary>
    private async Task<List<string>> SourcesAsync(string target, CancellationToken ct)
    {
        var sources = new List<string?>
        {
            _configuration["Standalone:Principal:UserId"],
            await AdoptedAsync(ct).ConfigureAwait(false),
        };

        // Configured and adopted ids are trimmed and compared ordinally, so ids that differ only
        // in case count as different ids. When both are equal, the shared id is moved once.
        return sources
            .Where(id => !string.IsNullOrWhiteSpace(id))
            .Select(id => id!.Trim())
            .Where(id => !string.Equals(id, target, StringComparison.Ordinal))
            .Distinct(StringComparer.Ordinal)
            .ToList();
    }

    private async Task<string?> AdoptedAsync(CancellationToken ct)
    {
        if (_secrets is null)
        {
            return null;
        }

        try
        {
            return await _secrets.GetSecretAsync<string>(AdoptedPath, ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not read the previously adopted user id.");
            throw;
        }
    }

    private async Task<int> MoveSecretsAsync(List<string> sources, string target, CancellationToken ct)
    {
        if (_secretRewriter is null)
        {
            return 0;
        }

        int moved = 0;
        foreach (var source in sources)
        {
            var prefixes = new (string From, string To)[]
            {
                ($"tenants/{_workspace.TenantId}/users/{source}/", $"tenants/{_workspace.TenantId}/users/{target}/"),
                ("standalone/users/" + source + "/", "standalone/users/" + target + "/"),
            };

            foreach (var (from, to) in prefixes)
            {
                var result = await _secretRewriter.RewritePrefixAsync(from, to, ct).ConfigureAwait(false);
                moved += result.Moved;
                // A blocked path is not counted and stays under the old id. It is tried again on
                // each start for as long as that id remains a source.
                foreach (var path in result.Blocked)
                {
                    _logger.LogWarning("A secret at {Path} could not be moved because its destination is already occupied; it was left where it is.", path);
                }
            }
        }

        return moved;
    }

    /// <summary>
    /// Re-files every row of the workspace's tables that names a source user id: each mapped table
    /// with a <c>UserId</c> column (and, where it has one, a <c>TenantId</c> column equal to the
    /// workspace), all in one transaction.
    /// </summary>
    private async Task<int> MoveRowsAsync(List<string> sources, string target, CancellationToken ct)
    {
        await using var scope = _scopeFactory.CreateAsyncScope();
        var context = scope.ServiceProvider.GetService<ValraVanDbContext>();
        if (context is null)
        {
            return 0;
        }

        DbConnection connection = context.Database.GetDbConnection();
        await OpenAsync(connection, ct).ConfigureAwait(false);
        await using DbTransaction transaction = await connection.BeginTransactionAsync(ct).ConfigureAwait(false);

        int moved = 0;
        foreach (var entity in context.Model.GetEntityTypes())
        {
            string? table = entity.GetTableName();
            if (table is null || entity.GetViewName() is not null)
            {
                continue;
            }

            var store = StoreObjectIdentifier.Table(table, entity.GetSchema());
            string? user = entity.FindProperty("UserId")?.GetColumnName(store);
            if (user is null)
            {
                continue;
            }

            string? tenant = entity.FindProperty("TenantId")?.GetColumnName(store);
            await using DbCommand command = connection.CreateCommand();
            command.Transaction = transaction;
            string names = string.Join(", ", sources.Select((source, i) => Parameter(command, "s" + i, source)));
            command.CommandText =
                $"update {(entity.GetSchema() is { } schema ? Quote(schema) + "." : "")}{Quote(table)} " +
                $"set {Quote(user)} = {Parameter(command, "target", target)} where {Quote(user)} in ({names})" +
                (tenant is null ? "" : $" and {Quote(tenant)} = {Parameter(command, "tenant", _workspace.TenantId ?? string.Empty)}");
            moved += await command.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
        }

        await transaction.CommitAsync(ct).ConfigureAwait(false);
        return moved;
    }

    /// <summary>
    /// Double quotes inside the identifier are doubled, so a name like a"b becomes "a""b" and stays
    /// one identifier.
    /// </summary>
    private static string Quote(string identifier) => "\"" + identifier.Replace("\"", "\"\"", StringComparison.Ordinal) + "\"";

    private static string Parameter(DbCommand command, string name, object value)
    {
        var parameter = command.CreateParameter();
        parameter.ParameterName = name;
        parameter.Value = value;
        command.Parameters.Add(parameter);
        // The returned placeholder uses the "@" prefix, while the parameter itself is registered
        // under the bare name.
        return "@" + name;
    }

    /// <summary>
    /// Opens the connection unless it is already open.
    /// </summary>
    private static async Task OpenAsync(DbConnection connection, CancellationToken ct)
    {
        if (connection.State != ConnectionState.Open)
        {
            await connection.OpenAsync(ct).ConfigureAwait(false);
        }
    }
}
