/*
 * Keeps one JSON settings string for heartbeat triage in a single row found by a fixed key, so
 * reads, saves and deletes always touch the same record. Each method opens and disposes its own
 * context from the factory, so calls share no state beyond that key. Saving is an upsert that also
 * stamps the time in UTC and who made the change.
 */
using ValraVan.Application.Abstractions.Heartbeat;
using ValraVan.Storage.EfCore;
using ValraVan.Storage.EfCore.Entities;
using Microsoft.EntityFrameworkCore;

namespace ValraVan.Infrastructure.Repositories;

public sealed class EfCoreHeartbeatTriageSettingsStore : IHeartbeatTriageSettingsStore
{
    /// <summary>
    /// Every query filters on this id, so this store only ever reads or writes the one row with
    /// this key.
    /// </summary>
    private const string SingletonKey = "default";

    private readonly IDbContextFactory<ValraVanDbContext> _factory;

    public EfCoreHeartbeatTriageSettingsStore(IDbContextFactory<ValraVanDbContext> factory)
    {
        _factory = factory;
    }

    public async Task<string?> GetAsync(CancellationToken ct = default)
    {
        await using var context = await _factory.CreateDbContextAsync(ct).ConfigureAwait(false);
        var entity = await context.HeartbeatTriageSettings
            .AsNoTracking()
            .FirstOrDefaultAsync(e => e.Id == SingletonKey, ct)
            .ConfigureAwait(false);
        // Null means no row exists yet, or that it was removed through DeleteAsync.
        return entity?.SettingsJson;
    }

    public async Task SaveAsync(string settingsJson, string updatedBy, CancellationToken ct = default)
    {
        await using var context = await _factory.CreateDbContextAsync(ct).ConfigureAwait(false);
        var existing = await context.HeartbeatTriageSettings
            .FirstOrDefaultAsync(e => e.Id == SingletonKey, ct)
            .ConfigureAwait(false);
        // The row was loaded with tracking, so in the update branch setting its properties is
        // enough for SaveChanges to write them.
        if (existing is null)
        {
            context.HeartbeatTriageSettings.Add(new HeartbeatTriageSettingsEntity
            {
                Id          = SingletonKey,
                SettingsJson = settingsJson,
                UpdatedAt   = DateTime.UtcNow,
                UpdatedBy   = updatedBy,
            });
        }
        else
        {
            existing.SettingsJson = settingsJson;
            existing.UpdatedAt    = DateTime.UtcNow;
            existing.UpdatedBy    = updatedBy;
        }

        await context.SaveChangesAsync(ct).ConfigureAwait(false);
    }

    public async Task DeleteAsync(CancellationToken ct = default)
    {
        await using var context = await _factory.CreateDbContextAsync(ct).ConfigureAwait(false);
        // ExecuteDeleteAsync sends the delete straight to the database without loading the row or
        // calling SaveChanges; when no row exists it removes nothing.
        await context.HeartbeatTriageSettings
            .Where(e => e.Id == SingletonKey)
            .ExecuteDeleteAsync(ct)
            .ConfigureAwait(false);
    }
}
