/*
 * Adapts the host's escalation destination providers to the portal's UI escalation service.
 * Listing channels keeps providers that apply, are active and report themselves configured, then
 * maps them to UI channel records in a fixed order. Target, recipient and priority lookups each
 * find one provider by channel key, forward the call and copy the results into UI records. Every
 * call builds a new escalation context from the aggregate key and a new scope from the identity
 * context, and an unknown channel gives an empty list rather than an error.
 */
using ValraVan.Application.Abstractions.Inbox.Escalation;
using ValraVan.Plugin.Abstractions;
using ValraVan.UI.Abstractions;
using ValraVan.UI.Abstractions.Services;

namespace ValraVan.Api.Services;

/// <summary>Server-side escalation (SPEC-PLATFORM-068 §6.2) — the Interactive Portal's escalation
/// service wired to the host's <see cref="IEscalationDestinationProvider"/> registrations.</summary>
public sealed class ServerEscalationService : IUiEscalationService
{
    private readonly IReadOnlyList<IEscalationDestinationProvider> _providers;
    private readonly IIdentityContext _identity;

    public ServerEscalationService(IEnumerable<IEscalationDestinationProvider> providers, IIdentityContext identity)
    {
        // Materializes the injected sequence once, unless it is already a read-only list, so the
        // repeated scans in Find and ListChannelsAsync reuse one list.
        _providers = providers as IReadOnlyList<IEscalationDestinationProvider> ?? providers.ToArray();
        _identity = identity;
    }

    public async Task<IReadOnlyList<UiEscalationChannel>> ListChannelsAsync(string aggregateKey, CancellationToken ct = default)
    {
        var ctx = MakeContext(aggregateKey);
        var scope = MakeScope();
        // The cheap synchronous checks run first, so only surviving candidates pay for the
        // asynchronous configuration check.
        var candidates = _providers.Where(p => p.AppliesTo(ctx) && p.IsActive(ctx)).ToList();
        // The checks run concurrently, and each result stays paired with its provider, so
        // completion order does not matter.
        var configured = await Task.WhenAll(candidates.Select(async p =>
            (P: p, Ok: await SafeIsConfiguredAsync(p, ctx, scope, ct))));
        // Sorting on the boolean puts the matching channel first, and the rest follow by display
        // name ignoring case; for example, keys "x" ("Zeta"), "gf" ("Beta") and "y" ("alpha") give
        // gf, y, x.
        return configured.Where(x => x.Ok)
            .Select(x => x.P)
            .OrderByDescending(p => p.ChannelKey == "gf") // the "gf" channel leads the list
            .ThenBy(p => p.DisplayName, StringComparer.OrdinalIgnoreCase)
            .Select(p => new UiEscalationChannel(p.ChannelKey, p.DisplayName, p.IsCrossChannel))
            .ToList();
    }

    /// <summary>A provider that throws while checking its configuration is treated as not configured,
    /// so one broken provider can't sink the whole channel list.</summary>
    private static async Task<bool> SafeIsConfiguredAsync(
        IEscalationDestinationProvider p, EscalationContext ctx, ScopeContext scope, CancellationToken ct)
    {
        // The bare catch also turns a cancelled check into false, so cancellation drops that
        // provider instead of failing the list.
        try { return await p.IsConfiguredAsync(ctx, scope, ct); }
        catch { return false; }
    }

    public async Task<IReadOnlyList<UiEscalationTarget>> SearchTargetsAsync(
        string channel, string aggregateKey, string query, CancellationToken ct = default)
    {
        var provider = Find(channel);
        if (provider is null) return Array.Empty<UiEscalationTarget>();
        // A null query is sent as an empty string, so providers never receive null.
        var hits = await provider.SearchTargetsAsync(MakeContext(aggregateKey), query ?? string.Empty, MakeScope(), ct);
        return hits.Select(t => new UiEscalationTarget(t.Id, t.DisplayName, t.Kind, t.Hint)).ToList();
    }

    public async Task<IReadOnlyList<UiEscalationTarget>> SearchRecipientsAsync(
        string channel, string aggregateKey, string containerId, string query, CancellationToken ct = default)
    {
        var provider = Find(channel);
        // Recipients are searched within a given container, so an empty container id returns
        // nothing without calling the provider.
        if (provider is null || string.IsNullOrEmpty(containerId)) return Array.Empty<UiEscalationTarget>();
        var hits = await provider.SearchRecipientsAsync(
            MakeContext(aggregateKey), containerId, query ?? string.Empty, MakeScope(), ct);
        return hits.Select(t => new UiEscalationTarget(t.Id, t.DisplayName, t.Kind, t.Hint)).ToList();
    }

    public async Task<IReadOnlyList<UiEscalationPriority>> GetPrioritiesAsync(
        string channel, string aggregateKey, CancellationToken ct = default)
    {
        var provider = Find(channel);
        if (provider is null) return Array.Empty<UiEscalationPriority>();
        var opts = await provider.GetPriorityOptionsAsync(MakeContext(aggregateKey), MakeScope(), ct);
        return opts.Select(o => new UiEscalationPriority(o.Id, o.DisplayName)).ToList();
    }

    /// <summary>
    /// Keys match ignoring case, and when several providers share a key, the first registered one
    /// wins.
    /// </summary>
    private IEscalationDestinationProvider? Find(string channel) =>
        _providers.FirstOrDefault(p => string.Equals(p.ChannelKey, channel, StringComparison.OrdinalIgnoreCase));

    /// <summary>Projects a portal aggregate key into the plugin's <see cref="EscalationContext"/>:
    /// the first colon-separated segment and, when present, the third.</summary>
    private static EscalationContext MakeContext(string aggregateKey)
    {
        // The split limit of three keeps any extra colons in the last part, so "a:b:c:d" gives "a"
        // and "c:d", while "a:b" gives "a" and a null third value. Split always returns at least
        // one element, so an empty key yields "" and null.
        var parts = (aggregateKey ?? string.Empty).Split(':', 3);
        return new EscalationContext(
            aggregateKey ?? string.Empty,
            parts.Length > 0 ? parts[0] : string.Empty,
            parts.Length > 2 ? parts[2] : null);
    }

    private ScopeContext MakeScope() => _identity.ToInteractiveScope("system");
}
