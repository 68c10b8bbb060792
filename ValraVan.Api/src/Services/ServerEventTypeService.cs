/*
 * Reports, for the current tenant, every inbox event content type seen or overridden, with its
 * occurrence count, default behavior and any override, and lets callers set or clear overrides.
 * Reads merge observed counts from the store with the stored overrides. Writes persist to the
 * store and then notify the injected classifier when it is the configurable kind, so later
 * classification for that tenant can reflect the change. With no tenant, listing returns empty and
 * writes do nothing.
 */
using ValraVan.Application.Abstractions.Inbox;
using ValraVan.Application.Inbox;
using ValraVan.UI.Abstractions;
using ValraVan.UI.Abstractions.Services;

namespace ValraVan.Api.Services;

/// <summary>
/// Server-side <see cref="IUiEventTypeService"/> (SPEC-PLATFORM-069 §5.5) — the Interactive
/// Portal's inbox-event-type service, backed by the significance classifier.
/// </summary>
public sealed class ServerEventTypeService : IUiEventTypeService
{
    private readonly IInboxEventTypeOverrideStore _store;
    private readonly IIdentityContext _identity;
    private readonly IInboxEventSignificanceClassifier _classifier;
    /// <summary>
    /// A private default classifier gives the baseline behavior shown beside any override,
    /// unaffected by tenant overrides.
    /// </summary>
    private readonly DefaultInboxEventSignificanceClassifier _default = new();

    public ServerEventTypeService(
        IInboxEventTypeOverrideStore store, IIdentityContext identity, IInboxEventSignificanceClassifier classifier)
    {
        _store = store;
        _identity = identity;
        _classifier = classifier;
    }

    public async Task<IReadOnlyList<UiEventType>> ListAsync(CancellationToken ct = default)
    {
        var tenantId = _identity.TenantId;
        if (string.IsNullOrEmpty(tenantId)) return Array.Empty<UiEventType>();

        var observed = await _store.GetObservedEventContentTypesAsync(tenantId, ct);
        var overrides = await _store.ListOverridesAsync(tenantId, ct);
        // Overrides differing only in case collapse to one entry, and the first one's behavior is
        // kept.
        var overrideMap = overrides.GroupBy(o => o.ContentType, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First().Behavior, StringComparer.OrdinalIgnoreCase);

        // Observed types fill the counts first, and a later duplicate overwrites an earlier count.
        // Overridden types with no observations are then added at zero, and TryAdd leaves observed
        // counts untouched.
        var counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (var o in observed)
            if (!string.IsNullOrWhiteSpace(o.ContentType)) counts[o.ContentType] = o.Count;
        foreach (var contentType in overrideMap.Keys)
            counts.TryAdd(contentType, 0);

        // Results are ordered by count descending, then by content type ignoring case.
        return counts
            .Select(kv =>
            {
                var ct = kv.Key;
                // The source is the text before the first dot, so "mail.received" gives "mail",
                // and a type with no dot is its own source.
                var source = ct.Split('.', 2)[0];
                // With no override, behavior stays null.
                overrideMap.TryGetValue(ct, out var behavior);
                var defaultBehavior = _default.Classify(ct, source, "").ToString();
                return new UiEventType
                {
                    ContentType = ct,
                    Source = source,
                    DefaultBehavior = defaultBehavior,
                    OverrideBehavior = behavior,
                    OccurrenceCount = kv.Value,
                };
            })
            .OrderByDescending(x => x.OccurrenceCount)
            .ThenBy(x => x.ContentType, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    public async Task SetOverrideAsync(string contentType, string behavior, CancellationToken ct = default)
    {
        var tenantId = _identity.TenantId;
        if (string.IsNullOrEmpty(tenantId) || string.IsNullOrWhiteSpace(contentType)) return;
        // Parsing and printing the behavior back stores its canonical enum name, not the caller's
        // raw text.
        var normalized = ConfigurableInboxEventSignificanceClassifier.ParseBehavior(behavior).ToString();
        await _store.SetOverrideAsync(tenantId, contentType, normalized, ct);
        Invalidate(tenantId);
    }

    public async Task ClearOverrideAsync(string contentType, CancellationToken ct = default)
    {
        var tenantId = _identity.TenantId;
        if (string.IsNullOrEmpty(tenantId)) return;
        await _store.ClearOverrideAsync(tenantId, contentType, ct);
        Invalidate(tenantId);
    }

    private void Invalidate(string tenantId)
    {
        if (_classifier is ConfigurableInboxEventSignificanceClassifier configurable)
            configurable.InvalidateTenant(tenantId);
    }
}
