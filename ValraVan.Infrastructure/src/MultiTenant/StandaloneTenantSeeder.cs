using ValraVan.Storage.Abstractions;
using ValraVan.Application.Abstractions.MultiTenant;
using ValraVan.Domain.Entities;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace ValraVan.Infrastructure.MultiTenant;

/// <summary>
/// Keeps the workspace's default tenant row present so the RawEvent.TenantId FK is satisfied.
/// </summary>
public sealed class StandaloneTenantSeeder : IHostedService
{
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly IConfiguration _configuration;
    private readonly IWorkspaceTenant _workspace;
    private readonly ILogger<StandaloneTenantSeeder> _logger;

    public StandaloneTenantSeeder(
        IServiceScopeFactory scopeFactory,
        IConfiguration configuration,
        IWorkspaceTenant workspace,
        ILogger<StandaloneTenantSeeder> logger)
    {
        _scopeFactory = scopeFactory;
        _configuration = configuration;
        _workspace = workspace;
        _logger = logger;
    }

    public async Task StartAsync(CancellationToken cancellationToken)
    {
        // Repositories are scoped while this service is a singleton, so a scope is opened just for
        // the seed.
        await using var scope = _scopeFactory.CreateAsyncScope();
        var tenants = scope.ServiceProvider.GetRequiredService<IRepository<Tenant>>();

        // Always the workspace's own identity — never the account. A FK target must be the
        // foreign key: seeding the joined account would store a lie and be rewritten on every
        // restart while the join holds; forgetting the join would delete the only row the
        // workspace's own history points at. The account is carried per request, not here.
        var tenantId = _workspace.TenantId;
        // Failures are logged and swallowed so host startup continues when the database is not
        // ready yet.
        try
        {
            var existing = await ((IReadRepository<Tenant, string>)tenants)
                .FindOneAsync(t => t.TenantId == tenantId, cancellationToken)
                .ConfigureAwait(false);
            // Only inserts when missing; an existing row's name, owner and status are left as they
            // are.
            if (existing is null)
            {
                var connString = _configuration.GetConnectionString("ValraVanConnection") ?? "";
                // Database role order: Username key, then User ID key, then the OS user. For
                // "Host=db;Username=svc" the role becomes svc.
                var dbUser = FirstNonEmpty(ExtractConnKey(connString, "Username"), ExtractConnKey(connString, "User ID"), Environment.UserName) ?? "localhost";

                // Default workspace for single-node deployment. FK target for RawEvent.TenantId.
                var tenant = Tenant.Create(
                    tenantId,
                    "Default Workspace (standalone)",
                    identityRealm: "standalone",
                    secretNamespace: $"tenants/{tenantId}",
                    databaseName: ExtractConnKey(connString, "Database") ?? string.Empty,
                    databaseRole: dbUser);
                // Find then insert is not atomic; two hosts starting together against one database
                // could both try the insert, and the loser only gets the warning.
                await ((IRepository<Tenant>)tenants).InsertAsync(tenant, cancellationToken).ConfigureAwait(false);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Unable to seed standalone tenant; raw event inserts may fail FK until DB is initialized.");
        }
    }

    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;

    private static string? FirstNonEmpty(params string?[] values)
        => values.FirstOrDefault(v => !string.IsNullOrWhiteSpace(v))?.Trim();

    /// <summary>
    /// Naive split: a value that contains ';' or a quoted segment is not parsed; only the first
    /// non-empty match for the key is used.
    /// </summary>
    private static string? ExtractConnKey(string connString, string key)
        => connString
            .Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(p => p.Split('=', 2))
            .Where(kv => kv.Length == 2 && string.Equals(kv[0], key, StringComparison.OrdinalIgnoreCase))
            .Select(kv => kv[1].Trim())
            .FirstOrDefault(v => v.Length > 0);
}
