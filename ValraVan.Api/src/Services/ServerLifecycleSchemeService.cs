/*
 * Serves lifecycle schemes to the UI by combining two sources: schemes defined in code and
 * versions the current tenant has published. Reads for a specific version try the tenant store
 * first and fall back to the code store. Reads without a version take whichever store holds the
 * newer latest version. Publishing parses the submitted JSON, stamps it with the next version
 * above that latest, lints it, and saves it to the tenant store only when no findings remain.
 * Reads and publishes return null or a failure result when the identity context carries no tenant.
 */
using System.Text.Json;
using ValraVan.Lifecycle.Abstractions;
using ValraVan.Lifecycle.Application;
using ValraVan.SharedKernel;
using ValraVan.UI.Abstractions;
using ValraVan.UI.Abstractions.Services;
using Microsoft.Extensions.Logging;

namespace ValraVan.Api.Services;

/// <summary>
/// <see cref="IUiLifecycleSchemeService"/> over the composed <see cref="CodeLifecycleSchemeStore"/>
/// and the tenant-scoped store — reads prefer the tenant's version, publishes land in
/// the tenant-scoped store.
/// </summary>
public sealed class ServerLifecycleSchemeService : IUiLifecycleSchemeService
{
    private readonly CodeLifecycleSchemeStore _code;
    private readonly ITenantScopedLifecycleSchemeStore _writable;
    private readonly IIdentityContext _identity;
    private readonly ILogger<ServerLifecycleSchemeService> _logger;

    public ServerLifecycleSchemeService(
        CodeLifecycleSchemeStore code,
        ITenantScopedLifecycleSchemeStore writable,
        IIdentityContext identity,
        ILogger<ServerLifecycleSchemeService> logger)
    {
        _code = code;
        _writable = writable;
        _identity = identity;
        _logger = logger;
    }

    /// <summary>
    /// Ids come from the code store alone; the tenant store is not consulted here.
    /// </summary>
    public IReadOnlyList<string> KnownSchemeIds() => _code.KnownSchemeIds;

    public async Task<UiSchemeDetail?> GetAsync(string schemeId, int? version = null, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(schemeId) || string.IsNullOrEmpty(_identity.TenantId))
            return null;

        // With an explicit version the tenant's copy wins and the code store is only the fallback;
        // without one, LatestAsync picks the higher version across both stores.
        var scheme = version is { } v
            ? await _writable.GetForTenantAsync(_identity.TenantId, schemeId, v, ct).ConfigureAwait(false)
              ?? await _code.GetAsync(schemeId, v, ct).ConfigureAwait(false)
            : await LatestAsync(_identity.TenantId, schemeId, ct).ConfigureAwait(false);
        if (scheme is null) return null;

        // The rows are a summary for display, while the last argument carries the whole scheme as
        // JSON with the same serializer options PublishAsync reads with.
        return new UiSchemeDetail(
            scheme.SchemeId, scheme.Version, scheme.AdapterKey,
            scheme.States.Select(s => new UiSchemeStateRow(s.Id, s.Name, s.IsInitial, s.IsTerminal)).ToList(),
            scheme.Transitions.Select(t => new UiSchemeTransitionRow(
                t.Id, t.Name, t.FromStateId, t.ToStateId,
                HasForm: t.Form is not null, Effects: t.Effects.Count)).ToList(),
            JsonSerializer.Serialize(scheme, SafeJson.CamelCase));
    }

    public async Task<UiSchemePublishResult> PublishAsync(string schemeJson, CancellationToken ct = default)
    {
        if (string.IsNullOrEmpty(_identity.TenantId))
            return new UiSchemePublishResult(false, 0, [], "Not authenticated.");
        if (string.IsNullOrWhiteSpace(schemeJson))
            return new UiSchemePublishResult(false, 0, [], "Scheme JSON is required.");

        LifecycleScheme? draft;
        try { draft = JsonSerializer.Deserialize<LifecycleScheme>(schemeJson, SafeJson.CamelCase); }
        catch (Exception ex) { return new UiSchemePublishResult(false, 0, [], "Invalid scheme: " + ex.Message); }
        if (draft is null) return new UiSchemePublishResult(false, 0, [], "Scheme JSON did not parse.");

        var latest = await LatestAsync(_identity.TenantId, draft.SchemeId, ct).ConfigureAwait(false);
        // Any version in the draft is ignored. The new version is one above the newest in either
        // store: code v3 and tenant v2 give v4, and a scheme found in neither store becomes v1.
        var next = (latest?.Version ?? 0) + 1;
        var toPublish = new LifecycleScheme(
            draft.SchemeId, next, draft.AdapterKey,
            draft.States, draft.Transitions, draft.EntityType, draft.EntityBaseTypes);

        // On any lint finding nothing is saved, and the result reports the current latest version
        // along with the findings.
        var findings = SchemeLints.Validate(toPublish);
        if (findings.Count > 0)
            return new UiSchemePublishResult(
                false, latest?.Version ?? 0, findings.Select(f => f.Code + ": " + f.Detail).ToList(), null);

        await _writable.SaveForTenantAsync(_identity.TenantId, toPublish, ct).ConfigureAwait(false);
        _logger.LogInformation(
            "Published lifecycle scheme {Scheme} v{Version} for tenant {Tenant}",
            toPublish.SchemeId, next, _identity.TenantId);
        return new UiSchemePublishResult(true, next, [], null);
    }

    private async Task<LifecycleScheme?> LatestAsync(string tenantId, string schemeId, CancellationToken ct)
    {
        var tenant = await _writable.GetLatestForTenantAsync(tenantId, schemeId, ct).ConfigureAwait(false);
        var code = await _code.GetLatestAsync(schemeId, ct).ConfigureAwait(false);
        if (tenant is null) return code;
        if (code is null) return tenant;
        // Equal versions resolve to the tenant's copy: tenant v2 and code v2 return the tenant
        // scheme.
        return tenant.Version >= code.Version ? tenant : code;
    }
}
