/*
 * Persists webhook registrations through EF Core and serves them by plugin key, by source id, or
 * all at once, and the full list also serves as the catalog given to the gateway. Each method
 * opens and disposes its own context, so returned entities are no longer tracked.
 * ReplaceBySourceIdAsync is the only write: it upserts one registration, then calls the shared
 * signal so waiters can reload.
 */
using ValraVan.Storage.EfCore;
using ValraVan.Application.Abstractions.Webhooks;
using ValraVan.Webhook.Contracts;
using Microsoft.EntityFrameworkCore;

namespace ValraVan.Infrastructure.Webhooks;

/// <summary>EF-Core webhook registration store, looked up by source id. All mutations are
/// followed by signalling <see cref="IWebhookRegistrationSignal"/>.</summary>
public sealed class EfCoreWebhookRegistrationStore : IWebhookRegistrationStore, IWebhookCatalogService
{
    private readonly IDbContextFactory<ValraVanDbContext> _dbFactory;
    private readonly IWebhookRegistrationSignal _signal;

    public EfCoreWebhookRegistrationStore(
        IDbContextFactory<ValraVanDbContext> dbFactory,
        IWebhookRegistrationSignal signal)
    {
        _dbFactory = dbFactory;
        _signal = signal;
    }

    public async Task<IReadOnlyList<WebhookRegistration>> ListByPluginKeyAsync(string pluginKey, CancellationToken ct = default)
    {
        await using var ctx = await _dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        return await ctx.WebhookRegistrations
            .Where(r => r.PluginKey == pluginKey)
            .ToListAsync(ct).ConfigureAwait(false);
    }

    public async Task<IReadOnlyList<WebhookRegistration>> ListAllAsync(CancellationToken ct = default)
    {
        await using var ctx = await _dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        return await ctx.WebhookRegistrations.ToListAsync(ct).ConfigureAwait(false);
    }

    /// <summary>The catalog pushed to the gateway: every registration, which checks each delivery against its own.</summary>
    public Task<IReadOnlyList<WebhookRegistration>> BuildRegistrationsAsync(CancellationToken ct) => ListAllAsync(ct);

    public async Task<WebhookRegistration?> GetBySourceIdAsync(string sourceId, CancellationToken ct = default)
    {
        await using var ctx = await _dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        // Returns null when no registration has the source id.
        return await ctx.WebhookRegistrations
            .FirstOrDefaultAsync(r => r.SourceId == sourceId, ct).ConfigureAwait(false);
    }

    public async Task ReplaceBySourceIdAsync(string sourceId, WebhookRegistration registration, CancellationToken ct = default)
    {
        await using var ctx = await _dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);

        var existing = await ctx.WebhookRegistrations
            .FirstOrDefaultAsync(r => r.SourceId == sourceId, ct).ConfigureAwait(false);

        // An unknown source id inserts the given object as a new row.
        if (existing is null)
        {
            ctx.WebhookRegistrations.Add(registration);
        }
        else
        {
            // Copies the incoming registration's scalar property values onto the tracked row, so
            // the stored entity is updated in place rather than replaced.
            ctx.Entry(existing).CurrentValues.SetValues(registration);
        }

        await ctx.SaveChangesAsync(ct).ConfigureAwait(false);
        // Signalled only after SaveChangesAsync succeeds, because a failed save throws before this
        // line and triggers no reload.
        _signal.Changed();
    }
}
