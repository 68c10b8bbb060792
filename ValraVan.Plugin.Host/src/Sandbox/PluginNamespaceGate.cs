using ValraVan.Plugin.Abstractions.Manifest;

namespace ValraVan.Plugin.Host.Sandbox;

/// <summary>
/// AF-5.05d Surface 2 — per-plugin DI namespace enforcement.
///
/// Validates two invariants at plugin-load time:
/// <list type="number">
///   <item>Each plugin declares a unique <c>manifest.Key</c>. Collision
///   between two plugins fails fast at startup with a clear message.</item>
///   <item>Each plugin's <c>requiredConfig</c> entries — when present —
///   live under a single <c>Plugins:Xxx:</c> namespace prefix that no
///   other plugin has claimed.</item>
/// </list>
///
/// <para>The gate is HostedService-callable: the host registers it as a
/// singleton and the loader calls <see cref="Validate"/> per manifest as
/// it discovers plugin assemblies. The check is intentionally cheap
/// (dictionary lookups + string ops) — the goal is to fail at startup
/// rather than at first plugin-call.</para>
/// </summary>
public sealed class PluginNamespaceGate
{
    /// <summary>
    /// Maps a plugin key to the display name that claimed it; lookups ignore case.
    /// </summary>
    private readonly Dictionary<string, string> _claimedKeys = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Maps a config prefix such as "Plugins:Gemini:" to the plugin key that claimed it.
    /// </summary>
    private readonly Dictionary<string, string> _claimedConfigPrefixes = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Validate a plugin manifest against the namespace invariants. Throws
    /// <see cref="PluginNamespaceConflictException"/> on collision (key or
    /// config prefix) or on a malformed declarative namespace, and
    /// <see cref="ArgumentException"/> when the manifest has neither key nor name.
    /// </summary>
    public void Validate(PluginManifest manifest)
    {
        ArgumentNullException.ThrowIfNull(manifest);

        // Name stands in for a missing Key, so two manifests without keys collide on equal names.
        var key = manifest.Key
            ?? manifest.Name
            ?? throw new ArgumentException("Manifest must declare 'key' or 'name'.", nameof(manifest));

        // The display name is what tells a re-load apart from a real collision below.
        var displayName = manifest.Name ?? key;

        // --- Invariant 1: unique key across all loaded plugins -----------
        if (_claimedKeys.TryGetValue(key, out var existingClaimant))
        {
            // Display names compare case-sensitively, so the same key with names differing only in
            // case is a conflict.
            if (!string.Equals(existingClaimant, displayName, StringComparison.Ordinal))
            {
                // Two plugins both claim the same key. Surface BOTH display
                // names so the operator can see which two assemblies
                // collide. The law (I.11) is: one plugin per key.
                throw new PluginNamespaceConflictException(
                    key: key,
                    firstClaimant: existingClaimant,
                    secondClaimant: displayName);
            }

            // Same plugin loading twice — benign re-claim. Acceptance test:
            // "Two plugins declaring the same key fail at startup" — but
            // hot-reload (AF-5.04) legitimately reloads the same key, so
            // we only throw on a DIFFERENT display name.
        }
        else
        {
            // Only the first claimant is recorded; a benign re-claim leaves the stored name
            // unchanged.
            _claimedKeys[key] = displayName;
        }

        // --- Invariant 2: consistent Plugins:Xxx: prefix across all
        // requiredConfig entries declared by one plugin --------------------
        //
        // Many KB plugins do key-by-key array lookups in Initialize()
        // (e.g. cfg[$"Plugins:{key}:ClientId"]) without ever populating the
        // requiredConfig: array. That's legitimate — the host was permissive
        // about reading config keys without declaring them.
        //
        // What WE check is that IF requiredConfig is declared, every entry
        // lives under a single Plugins:Xxx: namespace common to that
        // plugin. The registry below catches the inverse case: two
        // DIFFERENT plugins claiming the same Plugins:Xxx: namespace
        // would silently cross-read each other's config — that's an
        // operator-visible misconfiguration we want to fail at startup.
        if (manifest.RequiredConfig is { Count: > 0 })
        {
            // Throws before anything is recorded, so a malformed manifest claims no prefix,
            // although its key stays claimed from the step above.
            var commonPrefix = ExtractCommonConfigPrefix(
                manifest.RequiredConfig.Select(rc => rc.Key),
                key);

            // The owner is compared case-insensitively, so the same plugin re-validating keeps its
            // prefix without a conflict.
            if (_claimedConfigPrefixes.TryGetValue(commonPrefix, out var prefixOwner)
                && !string.Equals(prefixOwner, key, StringComparison.OrdinalIgnoreCase))
            {
                throw new PluginNamespaceConflictException(
                    $"Plugin '{key}' claims config prefix '{commonPrefix}*' " +
                    $"which is already claimed by plugin '{prefixOwner}'. " +
                    $"Each plugin must have a unique Plugins:Xxx: namespace.");
            }

            // Written after the conflict check, so a rejected manifest never takes the prefix.
            _claimedConfigPrefixes[commonPrefix] = key;
        }
        // If requiredConfig is absent the plugin reads keys lazily via
        // cfg[$"Plugins:{key}:..."] without a declared namespace —
        // permissive but accepted. Sandbox enforcement of reads is the
        // job of [AF-5.05b]; this gate doesn't speculate.
    }

    /// <summary>
    /// Common-prefix discovery. Given:
    /// <code>
    /// [ "Plugins:Gemini:ApiKey",
    ///   "Plugins:Gemini:BaseUrl",
    ///   "Plugins:Gemini:DefaultModel" ]
    /// </code>
    /// returns <c>Plugins:Gemini:</c>.
    ///
    /// <para>If entries don't share a single <c>Plugins:Xxx:</c> prefix,
    /// throws <see cref="PluginNamespaceConflictException"/> with a
    /// message naming the offending entries. The law (St03.17 / I.13) is
    /// that plugin config lives in exactly one namespace.</para>
    ///
    /// <para>The <paramref name="pluginKey"/> argument is the host's
    /// canonical key — used to disambiguate the error message; the
    /// algorithm itself only looks at the entries themselves.</para>
    /// </summary>
    private static string ExtractCommonConfigPrefix(
        IEnumerable<string> keys,
        string pluginKey)
    {
        string? common = null;
        foreach (var k in keys)
        {
            // The "Plugins:" check ignores case, so "plugins:Foo:Bar" is accepted and its prefix
            // keeps the given casing.
            if (!k.StartsWith("Plugins:", StringComparison.OrdinalIgnoreCase))
            {
                throw new PluginNamespaceConflictException(
                    $"Plugin '{pluginKey}' declares requiredConfig key '{k}' " +
                    $"which is not under any Plugins:Xxx: namespace.");
            }

            var afterNs = "Plugins:".Length;
            // The search starts after "Plugins:", so "Plugins:Gemini:ApiKey" gives 14 and the
            // prefix "Plugins:Gemini:".
            var nextColon = k.IndexOf(':', afterNs);
            // A key such as "Plugins:Gemini" with no second colon has no value segment and is
            // rejected.
            if (nextColon < 0)
            {
                throw new PluginNamespaceConflictException(
                    $"Plugin '{pluginKey}' declares requiredConfig key '{k}' " +
                    $"which is missing the value segment (expected Plugins:Xxx:Key).");
            }

            var thisPrefix = k.Substring(0, nextColon + 1);
            if (common is null) { common = thisPrefix; continue; }

            if (!string.Equals(common, thisPrefix, StringComparison.OrdinalIgnoreCase))
            {
                throw new PluginNamespaceConflictException(
                    $"Plugin '{pluginKey}' declares requiredConfig keys in multiple " +
                    $"namespaces ('{common}*' and '{thisPrefix}*'). " +
                    $"All requiredConfig keys must share one namespace.");
            }
        }

        // Not null here because the caller only passes a non-empty list, so the loop runs at least
        // once.
        return common!;
    }

    /// <summary>
    /// Resets the gate's claim registry, releasing every claimed key and
    /// config prefix so updated manifests can re-enter.
    /// </summary>
    public void Reset()
    {
        // Clears both maps together so a key and its prefix are released together; neither is
        // cleared alone.
        _claimedKeys.Clear();
        _claimedConfigPrefixes.Clear();
    }

    /// <summary>Read-only view of the currently-claimed keys.</summary>
    public IReadOnlyDictionary<string, string> ClaimedKeys => _claimedKeys;

    /// <summary>Read-only view of the currently-claimed config prefixes.</summary>
    public IReadOnlyDictionary<string, string> ClaimedConfigPrefixes => _claimedConfigPrefixes;
}
