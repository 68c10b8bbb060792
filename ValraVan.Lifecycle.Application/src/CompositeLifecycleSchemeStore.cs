/*
 * Layers a writable scheme store over the code-defined one. Lookups consult both stores and prefer
 * the writable one, and saves go only to the writable store, so code-defined schemes are never
 * changed.
 */
using ValraVan.Lifecycle.Abstractions;

namespace ValraVan.Lifecycle.Application;

/// <summary>
/// Composition of a writable store over the immutable code-defined store. Reads fall through
/// to the code-defined store; saves go to the writable overlay.
/// </summary>
public sealed class CompositeLifecycleSchemeStore : ILifecycleSchemeStore
{
    private readonly CodeLifecycleSchemeStore _code;
    private readonly ILifecycleSchemeStore _writable;

    public CompositeLifecycleSchemeStore(CodeLifecycleSchemeStore code, ILifecycleSchemeStore writable)
    {
        _code = code;
        _writable = writable;
    }

    /// <summary>
    /// A writable scheme with the same id and version hides the code-defined one. The code store is
    /// asked only when the writable store returns null.
    /// </summary>
    public async Task<LifecycleScheme?> GetAsync(string schemeId, int version, CancellationToken ct = default)
        => await _writable.GetAsync(schemeId, version, ct).ConfigureAwait(false)
           ?? await _code.GetAsync(schemeId, version, ct).ConfigureAwait(false);

    public async Task<LifecycleScheme?> GetLatestAsync(string schemeId, CancellationToken ct = default)
    {
        var w = await _writable.GetLatestAsync(schemeId, ct).ConfigureAwait(false);
        var c = await _code.GetLatestAsync(schemeId, ct).ConfigureAwait(false);
        if (w == null) return c;
        if (c == null) return w;
        // Ties go to the writable store: writable v2 against code v2 returns the writable one,
        // while code v3 beats writable v2.
        return w.Version >= c.Version ? w : c;
    }

    public Task SaveAsync(LifecycleScheme scheme, CancellationToken ct = default)
        => _writable.SaveAsync(scheme, ct);
}
