using ValraVan.Storage.EfCore;
using ValraVan.Storage.EfCore.Entities;
using ValraVan.Workflow.Abstractions;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace ValraVan.Infrastructure.MultiTenant;

/// <summary>
/// Reads the tenant's alias table into the map <see cref="ITenantAliases"/> promises.
/// The aliases live in the database so a tenant configuration change does not erase the history;
/// this is only the reader, and it opens a short-lived scope because the singletons that consult it
/// are built around it and must not pin a context.
/// </summary>
public sealed class EfCoreTenantAliases : ITenantAliases
{
    /// <summary>
    /// Loaded once per process on first use; aliases added to the table later are not seen until
    /// restart, and a failed load stays empty for the life of the instance.
    /// </summary>
    private readonly Lazy<IReadOnlyDictionary<string, string>> _aliases;

    public EfCoreTenantAliases(IServiceScopeFactory scopeFactory, ILogger<EfCoreTenantAliases> logger)
    {
        _aliases = new Lazy<IReadOnlyDictionary<string, string>>(() => Load(scopeFactory, logger));
    }

    /// <summary>
    /// Blank ids and ids with no alias pass through unchanged, so callers never get null back for a
    /// non-null id.
    /// </summary>
    public string Current(string tenantId)
        => !string.IsNullOrWhiteSpace(tenantId) && _aliases.Value.TryGetValue(tenantId, out var current) ? current : tenantId;

    // A read that faults is logged and treated as no aliases: the caller keeps the id it wrote,
    // which is what it would have done anyway, rather than losing the request.
    private static Dictionary<string, string> Load(IServiceScopeFactory scopeFactory, ILogger logger)
    {
        try
        {
            using var scope = scopeFactory.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<ValraVanDbContext>();
            // Projection to two columns with no tracking keeps the one-off read light; the context
            // is discarded with the scope.
            var rows = db.TenantAliases.AsNoTracking()
                .Select(a => new { a.Alias, a.TenantId })
                .ToList();
            if (rows.Count > 0)
                logger.LogInformation(
                    "This workspace also answers to {Count} former tenant id(s): {Aliases}.",
                    rows.Count, string.Join(", ", rows.Select(r => r.Alias)));
            // Ordinal comparison: ids differing only in case are distinct aliases. ToDictionary
            // throws on a duplicate alias, which lands in the catch and yields an empty map.
            return rows.ToDictionary(r => r.Alias, r => r.TenantId, StringComparer.Ordinal);
        }
        catch (Exception ex)
        {
            logger.LogError(ex,
                "Could not read the tenant aliases. Historical ids that name a former tenant will " +
                "resolve to that tenant, so rows projected from them may be scoped to a workspace " +
                "this instance no longer uses.");
            return new Dictionary<string, string>(StringComparer.Ordinal);
        }
    }
}
