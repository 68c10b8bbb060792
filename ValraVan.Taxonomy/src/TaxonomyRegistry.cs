using System.Collections.Concurrent;
using ValraVan.Taxonomy.Abstractions;

namespace ValraVan.Taxonomy;

/// <summary>
/// Default implementation of ITaxonomyRegistry. Thread-safe via ConcurrentDictionary
/// for resolution and ConcurrentDictionary for bidirectional indexes. Populated at
/// startup during plugin discovery.
/// </summary>
public sealed class TaxonomyRegistry : ITaxonomyRegistry
{
    // Plugin term → canonical name (forward index for resolution)
    private readonly ConcurrentDictionary<string, string> _termToCanonical = new(StringComparer.OrdinalIgnoreCase);

    // Canonical name → list of registered terms (reverse index)
    private readonly ConcurrentDictionary<string, List<TaxonomyTerm>> _canonicalToTerms = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Keys are "pluginKey:term" compared case-insensitively, so ("A", "X") and ("a", "x") resolve
    /// alike.
    /// </summary>
    public string? Resolve(string pluginKey, string pluginTerm) =>
        _termToCanonical.TryGetValue(pluginKey + ":" + pluginTerm, out var p) ? p : null;

    public IReadOnlyList<TaxonomyTerm> GetTerms(string canonicalName)
    {
        if (!_canonicalToTerms.TryGetValue(canonicalName, out var t)) return Array.Empty<TaxonomyTerm>();
        // The copy is taken under the list's lock so readers never enumerate while registration or
        // Clear mutates it.
        lock (t) return t.ToList();
    }

    public IReadOnlyList<string> GetCanonicalNames() =>
        _canonicalToTerms.Keys.ToList();

    // --- Registration (called by plugin loader) ---

    /// <summary>
    /// Registers taxonomy mappings from a plugin manifest's taxonomy section.
    /// Called during plugin discovery before the pipeline starts.
    ///
    /// Process: for each canonical name listed by the plugin, create bidirectional
    /// mappings — the plugin's term can resolve to the canonical name (_termToCanonical),
    /// and resolvers can query which plugin terms feed into each canonical name (_canonicalToTerms).
    /// Uses upsert: if the same plugin re-registers, its existing terms are replaced, not duplicated.
    /// </summary>
    public void RegisterFromManifest(string pluginKey, Dictionary<string, List<string>> taxonomy)
    {
        foreach (var (canonical, pluginTerms) in taxonomy)
        {
            // Canonical names are stored lower-cased, so every resolved value is lower-case.
            var canonicalLower = canonical.ToLowerInvariant();
            foreach (var pluginTerm in pluginTerms)
            {
                if (string.IsNullOrWhiteSpace(pluginTerm)) continue;

                // Forward index: plugin term → canonical name
                _termToCanonical[$"{pluginKey}:{pluginTerm}"] = canonicalLower;

                // Reverse index: canonical name → plugin registration
                var term = new TaxonomyTerm(canonicalLower, pluginKey, pluginTerm, null, null);
                _canonicalToTerms.AddOrUpdate(canonicalLower,
                    _ => [term],
                    (_, list) => { lock (list) { list.RemoveAll(t => string.Equals(t.PluginKey, pluginKey, StringComparison.OrdinalIgnoreCase) && string.Equals(t.PluginTerm, pluginTerm, StringComparison.OrdinalIgnoreCase) && t.Language == term.Language); list.Add(term); } return list; });
            }

            // Also register the canonical name → pluginkey mapping for direct queries
            var canonicalKey = pluginKey + ":" + canonicalLower;
            // TryAdd keeps an existing mapping, so a plugin term that equals the canonical name is
            // not overwritten by this entry.
            _termToCanonical.TryAdd(canonicalKey, canonicalLower);
        }
    }

    /// <summary>
    /// Removes all taxonomy mappings for a plugin. Called when a plugin is unregistered.
    /// </summary>
    public void Clear(string pluginKey)
    {
        // Keys are snapshotted with ToList before removal; the prefix is matched with ":" so key
        // "ab" does not also clear "abc:x".
        foreach (var k in _termToCanonical.Where(kvp => kvp.Key.StartsWith(pluginKey + ":", StringComparison.OrdinalIgnoreCase)).Select(kvp => kvp.Key).ToList())
            _termToCanonical.TryRemove(k, out _);

        foreach (var kvp in _canonicalToTerms)
        {
            // Emptied lists stay in the index, so GetCanonicalNames still returns their names
            // afterwards.
            lock (kvp.Value) kvp.Value.RemoveAll(t => string.Equals(t.PluginKey, pluginKey, StringComparison.OrdinalIgnoreCase));
        }
    }
}
