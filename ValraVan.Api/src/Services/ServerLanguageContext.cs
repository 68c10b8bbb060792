/*
 * Resolves the language the viewer sees and stores choices at user and tenant level. GetAsync
 * tries the user's stored tag, then the tenant default, passing each through
 * KnownLanguages.Resolve; a tag that resolves to null falls through to the next level. The setters
 * require the identity they write under and store a null choice as an empty string.
 */
using ValraVan.Application.Abstractions.Localization;
using ValraVan.UI.Abstractions;
using ValraVan.UI.Abstractions.Localization;

namespace ValraVan.Api.Services;

/// <summary>
/// Server-side <see cref="ILanguageContext"/>: the viewer's own election wins, then the tenant
/// default, then the platform floor. A stored tag the platform does not know is skipped.
/// </summary>
public sealed class ServerLanguageContext : ILanguageContext
{
    private readonly ILanguagePreferences _preferences;
    private readonly IIdentityContext _identity;

    public ServerLanguageContext(ILanguagePreferences preferences, IIdentityContext identity)
    {
        _preferences = preferences;
        _identity = identity;
    }

    /// <inheritdoc />
    public async Task<LanguageSelection> GetAsync(CancellationToken ct = default)
    {
        var tenantId = _identity.TenantId;
        if (!string.IsNullOrEmpty(tenantId))
        {
            // The user lookup runs only when a tenant and a user are both present, since
            // preferences are keyed by the pair.
            if (!string.IsNullOrEmpty(_identity.UserId)
                && KnownLanguages.Resolve(await _preferences.GetUserLanguageAsync(tenantId, _identity.UserId, ct)) is { } mine)
                return new LanguageSelection(mine.Tag, mine.Culture, LanguageSource.User);
            if (KnownLanguages.Resolve(await _preferences.GetTenantDefaultAsync(tenantId, ct)) is { } tenants)
                return new LanguageSelection(tenants.Tag, tenants.Culture, LanguageSource.Tenant);
        }
        // Reached when there is no tenant, or when neither stored tag resolves.
        var floor = KnownLanguages.Resolve(KnownLanguages.Floor)!;
        return new LanguageSelection(floor.Tag, floor.Culture, LanguageSource.PlatformFloor);
    }

    /// <inheritdoc />
    public Task SetUserLanguageAsync(string? lang, CancellationToken ct = default)
    {
        var tenantId = _identity.TenantId;
        if (string.IsNullOrEmpty(tenantId) || string.IsNullOrEmpty(_identity.UserId))
            throw new InvalidOperationException("Sign in to choose a language.");
        return _preferences.SetUserLanguageAsync(tenantId, _identity.UserId, lang ?? string.Empty, ct);
    }

    /// <inheritdoc />
    public async Task<string?> GetTenantDefaultAsync(CancellationToken ct = default)
    {
        var tenantId = _identity.TenantId;
        // Returns the stored tag without resolving it, so a tag that GetAsync would skip is still
        // reported here.
        return string.IsNullOrEmpty(tenantId) ? null : await _preferences.GetTenantDefaultAsync(tenantId, ct);
    }

    /// <inheritdoc />
    public Task SetTenantDefaultAsync(string? lang, CancellationToken ct = default)
    {
        var tenantId = _identity.TenantId;
        // Only a tenant is required here, unlike the user setter, which also needs a user id.
        if (string.IsNullOrEmpty(tenantId))
            throw new InvalidOperationException("A tenant is required to set its default language.");
        return _preferences.SetTenantDefaultAsync(tenantId, lang ?? string.Empty, ct);
    }
}
