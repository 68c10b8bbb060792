/*
 * Holds a fixed set of lifecycle schemes supplied at construction and answers lookups either by
 * scheme id and version or by id alone, returning the highest version. The constructor builds the
 * dictionary and the sorted id list once, after which neither changes, and saving is refused.
 */
using ValraVan.Lifecycle.Abstractions;

namespace ValraVan.Lifecycle.Application;

/// <summary>
/// Immutable store of code-defined lifecycle schemes, keyed by <c>(SchemeId, Version)</c>.
/// </summary>
public sealed class CodeLifecycleSchemeStore : ILifecycleSchemeStore
{
    private readonly Dictionary<(string, int), LifecycleScheme> _byIdVersion;

    public CodeLifecycleSchemeStore(IEnumerable<LifecycleScheme> schemes)
    {
        ArgumentNullException.ThrowIfNull(schemes);

        var map = new Dictionary<(string, int), LifecycleScheme>();
        foreach (var s in schemes)
        {
            // A second scheme with the same id and version stops construction instead of silently
            // replacing the first one.
            if (!map.TryAdd((s.SchemeId, s.Version), s))
                throw new InvalidOperationException(
                    $"Two lifecycle schemes registered for '{s.SchemeId}' v{s.Version}.");
        }

        _byIdVersion = map;
        // Collapses versions into distinct ids in ordinal order, e.g. keys (b,1), (a,2), (b,2)
        // give [a, b].
        KnownSchemeIds = _byIdVersion.Keys.Select(k => k.Item1).Distinct(StringComparer.Ordinal)
            .OrderBy(x => x, StringComparer.Ordinal).ToList();
    }

    public IReadOnlyList<string> KnownSchemeIds { get; }

    public Task<LifecycleScheme?> GetAsync(string schemeId, int version, CancellationToken ct = default)
        => Task.FromResult(_byIdVersion.GetValueOrDefault((schemeId, version)));

    public Task<LifecycleScheme?> GetLatestAsync(string schemeId, CancellationToken ct = default)
    {
        LifecycleScheme? best = null;
        // Scans every entry because the dictionary is keyed by the id and version pair. Returns
        // null when no entry matches the id.
        foreach (var ((id, _), s) in _byIdVersion)
            if (string.Equals(id, schemeId, StringComparison.Ordinal))
                if (best == null || s.Version > best.Version) best = s;
        return Task.FromResult(best);
    }

    /// <summary>
    /// Throws as soon as it is called rather than returning a faulted task.
    /// </summary>
    public Task SaveAsync(LifecycleScheme scheme, CancellationToken ct = default) =>
        throw new NotSupportedException(
            "Code-defined lifecycle schemes are immutable; a writable scheme store arrives with the designer (sub-spec #4).");
}
