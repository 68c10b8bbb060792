/*
 * Serves tenant-scoped versioning policies to the UI. Each call reads the tenant from the identity
 * context, normalizes the work-unit id and copies config records between UI and domain shapes
 * around the policy store. A null key addresses the tenant-wide row, and a trimmed id addresses
 * one work-unit's row. Without a tenant, listing returns empty, reading returns null and mutations
 * return a failed result rather than throwing. Upserts are validated before reaching the store,
 * and successful upserts and deletes are logged.
 */
namespace ValraVan.Api.Services;

using ValraVan.Application.Abstractions.Versioning;
using ValraVan.UI.Abstractions;
using ValraVan.UI.Abstractions.Services;
using Microsoft.Extensions.Logging;

/// <summary>
/// Server-side <see cref="IUiVersioningPolicyService"/> over the
/// tenant-scoped <see cref="IVersioningPolicyStore"/>. Without an
/// authenticated tenant the list is empty. Mutations log with the
/// tenant + scope.
/// </summary>
public sealed class ServerVersioningPolicyService : IUiVersioningPolicyService
{
    private readonly IVersioningPolicyStore _store;
    private readonly IIdentityContext _identity;
    private readonly Microsoft.Extensions.Logging.ILogger<ServerVersioningPolicyService> _logger;

    public ServerVersioningPolicyService(
        IVersioningPolicyStore store,
        IIdentityContext identity,
        Microsoft.Extensions.Logging.ILogger<ServerVersioningPolicyService> logger)
    {
        _store = store;
        _identity = identity;
        _logger = logger;
    }

    /// <inheritdoc/>
    public UiVersioningPolicyVocabulary Vocabulary()
    {
        return new UiVersioningPolicyVocabulary(
            VersioningPolicyVocabulary.BumpSignalModes,
            VersioningPolicyVocabulary.GraduationTopologies,
            VersioningPolicyVocabulary.ChangelogSources,
            VersioningPolicyVocabulary.VersionSchemes,
            VersioningPolicyVocabulary.MaintenanceAcceptsModes);
    }

    /// <inheritdoc/>
    public async Task<IReadOnlyList<UiVersioningPolicyRow>> ListAsync(CancellationToken ct = default)
    {
        // A missing or empty tenant yields an empty list, unlike RequireTenant in the version
        // service, which throws.
        var tenantId = this._identity.TenantId; if (string.IsNullOrEmpty(tenantId)) { return Array.Empty<UiVersioningPolicyRow>(); }

        return (await this._store.ListAsync(tenantId, ct).ConfigureAwait(false))
            .Select(r => new UiVersioningPolicyRow(r.Item1, ToUi(r.Item2)))
            .ToList();
    }

    /// <inheritdoc/>
    public async Task<UiVersioningPolicyDetail> GetAsync(string? workUnitId, CancellationToken ct = default)
    {
        // With no tenant this returns null through the null-forgiving operator, even though the
        // declared return type is non-nullable.
        var tenantId = this._identity.TenantId; if (string.IsNullOrEmpty(tenantId)) { return null!; }

        var wu = Normalize(workUnitId);
        // When nothing is stored for this key, a default VersioningPolicyConfig is returned with
        // the final flag false, so the UI can tell defaults from an explicitly saved row.
        var own = await this._store.GetAsync(tenantId, wu, ct).ConfigureAwait(false);
        return new UiVersioningPolicyDetail(
            wu, ToUi(own ?? new VersioningPolicyConfig()), own is not null);
    }

    /// <inheritdoc/>
    public async Task<UiVersioningPolicyResult> UpsertAsync(
        string? workUnitId,
        UiVersioningPolicyConfig config,
        CancellationToken ct = default)
    {
        var tenantId = this._identity.TenantId;
        if (string.IsNullOrEmpty(tenantId)) { return new UiVersioningPolicyResult(false, "Not authenticated."); }
        if (config is null) { return new UiVersioningPolicyResult(false, "Config is required."); }

        // Conversion comes first so validation runs on the same object that gets stored; an
        // invalid config returns Validate's error and nothing is written.
        var domain = ToDomain(config);
        var (valid, error) = VersioningPolicyVocabulary.Validate(domain);
        if (!valid) { return new UiVersioningPolicyResult(false, error); }

        var wu = Normalize(workUnitId);
        // Rows are keyed by tenant and normalized id, so "  web:api " and "web:api" write the same
        // row, while "" writes the tenant-wide row.
        await this._store.UpsertAsync(tenantId, wu, domain, ct).ConfigureAwait(false);
        // A null key is logged as "<tenant>" to mark the tenant-wide row.
        this._logger.LogInformation(
            "Upserted versioning policy for tenant {Tenant} work-unit {WorkUnit}",
            tenantId, wu ?? "<tenant>");
        return new UiVersioningPolicyResult(true, null);
    }

    /// <inheritdoc/>
    public async Task<UiVersioningPolicyResult> DeleteAsync(
        string? workUnitId,
        CancellationToken ct = default)
    {
        var tenantId = this._identity.TenantId;
        if (string.IsNullOrEmpty(tenantId)) { return new UiVersioningPolicyResult(false, "Not authenticated."); }

        var wu = Normalize(workUnitId);
        // Success is reported whether or not a row existed; only a missing tenant or an exception
        // from the store prevents it.
        await this._store.DeleteAsync(tenantId, wu, ct).ConfigureAwait(false);
        this._logger.LogInformation(
            "Deleted versioning policy for tenant {Tenant} work-unit {WorkUnit}",
            tenantId, wu ?? "<tenant>");
        return new UiVersioningPolicyResult(true, null);
    }

    // Empty / whitespace / null all mean the tenant-wide row (null WorkUnit).
    private static string? Normalize(string? workUnitId)
        => string.IsNullOrWhiteSpace(workUnitId) ? null : workUnitId.Trim();

    private static UiVersioningPolicyConfig ToUi(VersioningPolicyConfig c) => new(
        c.BumpSignalMode,
        c.GraduationTopology,
        c.ChangelogSource,
        c.VersionScheme,
        c.MaintenanceAccepts,
        c.DefaultStageless);

    private static VersioningPolicyConfig ToDomain(UiVersioningPolicyConfig c) => new()
    {
        BumpSignalMode = c.BumpSignalMode,
        GraduationTopology = c.GraduationTopology,
        ChangelogSource = c.ChangelogSource,
        VersionScheme = c.VersionScheme,
        MaintenanceAccepts = c.MaintenanceAccepts,
        DefaultStageless = c.DefaultStageless,
    };
}
