using ValraVan.Application.Abstractions.Localization;
using ValraVan.Domain;
using ValraVan.Storage.EfCore;
using ValraVan.Storage.EfCore.Entities;
using Microsoft.EntityFrameworkCore;

namespace ValraVan.Infrastructure.Localization;

/// <summary>
/// EF Core implementation of <see cref="ILanguagePreferences"/>. Upserts in
/// place (one row per tenant / per tenant+user).
/// </summary>
public sealed class EfCoreLanguagePreferences : ILanguagePreferences
{
    private readonly IDbContextFactory<ValraVanDbContext> _dbFactory;

    public EfCoreLanguagePreferences(IDbContextFactory<ValraVanDbContext> dbFactory)
    {
        _dbFactory = dbFactory;
    }

    /// <summary>
    /// Returns null when the user has no stored row, leaving any fallback to the tenant default to
    /// the caller.
    /// </summary>
    public async Task<string?> GetUserLanguageAsync(string tenantId, string userId, CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        // SingleOrDefault throws if more than one row matches, so this relies on tenant plus user
        // being unique.
        var row = await db.UserLanguages
            .SingleOrDefaultAsync(l => l.TenantId == tenantId && l.UserId == userId, ct);
        return row?.Lang;
    }

    public async Task SetUserLanguageAsync(string tenantId, string userId, string lang, CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        // Blank or whitespace input removes the user's choice, so the tenant default applies
        // again; other input is trimmed and lowercased, so " EN-us " becomes "en-us".
        var code = Normalize(lang);
        var row = await db.UserLanguages
            .SingleOrDefaultAsync(l => l.TenantId == tenantId && l.UserId == userId, ct);
        // Read-then-insert is not atomic: two concurrent first writes for the same user can both
        // try to add a row.
        if (code is null)
        {
            if (row is not null) db.UserLanguages.Remove(row);
        }
        else if (row is null)
        {
            db.UserLanguages.Add(new UserLanguageEntity
            {
                TenantId = tenantId,
                UserId = userId,
                Lang = code,
                UpdatedAt = DateTime.UtcNow,
            });
        }
        else
        {
            row.Lang = code;
            row.UpdatedAt = DateTime.UtcNow;
        }
        await db.SaveChangesAsync(ct);
    }

    public async Task<string?> GetTenantDefaultAsync(string tenantId, CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        var row = await db.TenantLanguages.SingleOrDefaultAsync(t => t.TenantId == tenantId, ct);
        return row?.Lang;
    }

    public async Task SetTenantDefaultAsync(string tenantId, string lang, CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        // Same normalization as the user setting, so tenant and user codes compare in one form;
        // blank removes the tenant default, so the platform floor applies.
        var code = Normalize(lang);
        var row = await db.TenantLanguages.SingleOrDefaultAsync(t => t.TenantId == tenantId, ct);
        if (code is null)
        {
            if (row is not null) db.TenantLanguages.Remove(row);
        }
        else if (row is null)
        {
            db.TenantLanguages.Add(new TenantLanguageEntity
            {
                TenantId = tenantId,
                Lang = code,
                UpdatedAt = DateTime.UtcNow,
            });
        }
        else
        {
            row.Lang = code;
            row.UpdatedAt = DateTime.UtcNow;
        }
        await db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// ToLowerInvariant keeps casing independent of the server culture.
    /// </summary>
    private static string? Normalize(string? lang) =>
        string.IsNullOrWhiteSpace(lang) ? null : lang.Trim().ToLowerInvariant();
}
