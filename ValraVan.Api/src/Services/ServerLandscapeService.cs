/*
 * Serves the landscape view and the archive of decided focuses for the signed-in viewer.
 * GetLandscapeAsync runs the landscape query and projects its focuses and recent activity into UI
 * records. It attaches the default focus's storage slug when both tenant and user are known.
 * GetArchiveAsync walks every focus key the coherence store returns, loads each focus, and keeps
 * the ones that pass the tenant and status filter.
 */
using ValraVan.Application.Abstractions;
using ValraVan.Application.Abstractions.Focus;
using ValraVan.Application.Abstractions.Handlers;
using ValraVan.Application.Abstractions.Models;
using ValraVan.Domain.Aggregates;
using ValraVan.Domain.Repositories;
using ValraVan.UI.Abstractions;
using ValraVan.UI.Abstractions.Models;
using ValraVan.UI.Abstractions.Services;

namespace ValraVan.Api.Services;

/// <summary>
/// Server-side <see cref="IUiLandscapeService"/>: the landscape query mapped to its UI shape, and
/// the archive of the viewer tenant's decided (processed or dismissed) focuses.
/// </summary>
public sealed class ServerLandscapeService : IUiLandscapeService
{
    private readonly ILandscapeQueryHandler _landscape;
    private readonly IFocusCoherenceStore _coherence;
    private readonly IFocusRepository _focuses;
    private readonly IDefaultFocusProvider _defaultFocus;
    private readonly IIdentityContext _identity;

    public ServerLandscapeService(
        ILandscapeQueryHandler landscape,
        IFocusCoherenceStore coherence,
        IFocusRepository focuses,
        IDefaultFocusProvider defaultFocus,
        IIdentityContext identity)
    {
        _landscape = landscape;
        _coherence = coherence;
        _focuses = focuses;
        _defaultFocus = defaultFocus;
        _identity = identity;
    }

    /// <summary>A failed query yields an empty landscape; the default focus is named only for a signed-in viewer.</summary>
    public async Task<UiLandscapeResponse> GetLandscapeAsync(CancellationToken ct = default)
    {
        var result = await _landscape.HandleAsync(new LandscapeRequest(), ct).ConfigureAwait(false);
        // The default key is worked out before the result check, so it is returned even when the
        // query fails.
        var defaultKey = string.IsNullOrEmpty(_identity.TenantId) || string.IsNullOrEmpty(_identity.UserId)
            ? null
            : _defaultFocus.GetStorageSlug(_identity.ToInteractiveScope());
        if (!result.IsSuccess || result.Value is null)
            return new UiLandscapeResponse([], [], defaultKey);

        return new UiLandscapeResponse(
            result.Value.Focuses.Select(f => new UiFocusSummary(f.Key, f.Title, f.ItemCount, f.LastUpdated)).ToList(),
            result.Value.RecentActivity.Select(r => new UiRecentItem(r.ItemKey, r.Type, r.UpdatedAt)).ToList(),
            defaultKey);
    }

    /// <summary>Newest decision first.</summary>
    public async Task<IReadOnlyList<UiArchivedFocus>> GetArchiveAsync(CancellationToken ct = default)
    {
        var tenantId = _identity.TenantId;
        // Without a tenant, the archive is empty and no focus is loaded.
        if (string.IsNullOrEmpty(tenantId)) return [];

        var archived = new List<UiArchivedFocus>();
        // Each key costs one repository load, including keys of other tenants, which are only
        // filtered out after loading.
        foreach (var key in await _coherence.GetAllFocusKeysAsync(ct).ConfigureAwait(false))
        {
            var focus = await _focuses.LoadAsync(key, ct).ConfigureAwait(false);
            if (focus is null
                || !string.Equals(focus.TenantId, tenantId, StringComparison.Ordinal)
                || focus.Status is not (FocusStatus.Processed or FocusStatus.Dismissed))
                continue;
            // A blank focus text falls back to the key as title; the decision time is CommittedAt,
            // or UpdatedAt when that is null.
            archived.Add(new UiArchivedFocus(
                focus.FocusKey,
                string.IsNullOrWhiteSpace(focus.FocusText) ? focus.FocusKey : focus.FocusText,
                focus.Mode.ToString(),
                focus.Items.Count,
                focus.CommittedAt ?? focus.UpdatedAt));
        }
        // The descending sort is stable, so focuses with equal decision times keep the order in
        // which they were loaded.
        return archived.OrderByDescending(a => a.DecidedAt).ToList();
    }
}
