using System.Linq;
using ValraVan.Application.Abstractions.Plugins;
using PluginHost = ValraVan.Plugin.Host;
using PluginAbstr = ValraVan.Plugin.Abstractions;

namespace ValraVan.Api.Services;

/// <summary>
/// <see cref="IPluginHealthRegistryAdapter"/> implementation that wraps the existing
/// <see cref="PluginAbstr.IPluginRegistry"/> (used by the dispatch endpoint) and
/// <see cref="PluginHost.IPluginLoader"/> (already a <c>List&lt;LoadedPlugin&gt;</c>
/// with the parsed <see cref="PluginAbstr.Manifest.PluginManifest"/>).
///
/// Why an adapter rather than implementing <see cref="IPluginHealthRegistry"/> on
/// <see cref="PluginHost.PluginRegistry"/> directly: the host registry stores
/// metadata only — the manifest lives on the loader's <c>LoadedPlugin</c>, and
/// modifying the host registry signature would touch every caller. Keeping the
/// adapter at the API composition root preserves the existing V1/V2 dispatch
/// surface unchanged.
/// </summary>
public sealed class PluginHealthRegistryAdapter(
    PluginAbstr.IPluginRegistry registry,
    PluginHost.IPluginLoader loader,
    PluginHost.Sandbox.PluginServiceContainerFactory? sandboxFactory = null,
    PluginHost.Sandbox.IPluginCallAuditRing? auditRing = null,
    PluginHost.Sandbox.IPluginRateLimiter? rateLimiter = null) : IPluginHealthRegistryAdapter
{
    private readonly PluginAbstr.IPluginRegistry _registry = registry;
    private readonly PluginHost.IPluginLoader _loader = loader;
    private readonly PluginHost.Sandbox.PluginServiceContainerFactory? _sandboxFactory = sandboxFactory;
    private readonly PluginHost.Sandbox.IPluginCallAuditRing? _auditRing = auditRing;
    private readonly PluginHost.Sandbox.IPluginRateLimiter? _rateLimiter = rateLimiter;

    /// <summary>
    /// Builds one snapshot per plugin the registry reports, in registry order. Plugins without a
    /// readable manifest still appear, falling back to the registry metadata for key, name and
    /// version.
    /// </summary>
    public Task<IReadOnlyList<LoadedPluginSnapshot>> GetLoadedAsync(CancellationToken ct)
    {
        var metas = _registry.GetPlugins();
        var snapshots = new List<LoadedPluginSnapshot>(metas.Count);
        foreach (var meta in metas)
        {
            var manifest = SafeGetManifest(meta.Name);
            // The manifest's effective key, not the registry name, is what the sandbox, audit ring
            // and rate limiter are looked up by, so all later lookups use this value.
            var key = manifest?.EffectiveKey ?? meta.Name;
            var display = manifest?.Name ?? meta.Name;
            var version = manifest?.Version ?? meta.Version;

            // Merges the flat category list with the keys of the category definitions. Blank
            // entries are dropped and duplicates differing only in case collapse to the first
            // seen, so "Read", "read" and " " give one entry.
            var opCategories = (manifest?.OperationCategories ?? System.Array.Empty<string>())
                .Concat(manifest?.OperationCategoryDefs?.Select(d => d.Key) ?? Enumerable.Empty<string>())
                .Where(s => !string.IsNullOrWhiteSpace(s))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            var examples = manifest?.OperationExamples;
            var caps = _sandboxFactory?.GetCapabilities(key);

            // Only overlay the activity / rate-limit fields if we hit a real sandbox
            // (in-proc plugins skip capability resolution entirely; their schema
            // surface in the UI degrades to manifest-only).
            var capsOut = caps;
            if (caps is not null)
            {
                // Without an audit ring the activity reported by the capabilities is kept as is;
                // with one, the ring's snapshot replaces it.
                var activity = _auditRing is null
                    ? caps.Activity
                    : Project(_auditRing.GetSnapshot(key));
                // A missing rate limiter reports a limit of 0 and a used count of 0, so readers
                // cannot tell "no limiter" apart from a zero limit.
                capsOut = caps with
                {
                    Activity = activity,
                    RateLimitPerMinute = _rateLimiter?.GetLimit(key) ?? 0,
                    RateLimitWindowUsed = _rateLimiter?.CurrentCount(key) ?? 0
                };
            }

            snapshots.Add(new LoadedPluginSnapshot(
                Name: key,
                DisplayName: display,
                Version: version,
                LoadStatus: "loaded",
                OperationSlugs: opCategories,
                OperationExamples: examples,
                Capabilities: capsOut,
                TrustLevel: manifest?.TrustLevel.ToString().ToLowerInvariant()));
        }
        // All work is synchronous; the task only satisfies the async contract.
        return Task.FromResult<IReadOnlyList<LoadedPluginSnapshot>>(snapshots);
    }

    private static PluginActivitySnapshot? Project(PluginHost.Sandbox.PluginCallAuditSnapshot snap)
        => new(snap.RecentCallCount, snap.RecentFailureCount, snap.LastCallAtUtc);

    /// <summary>
    /// Any exception from the loader, including one for an unknown name, is swallowed and treated
    /// as "no manifest" so one bad plugin cannot fail the whole listing.
    /// </summary>
    private PluginAbstr.Manifest.PluginManifest? SafeGetManifest(string name)
    {
        try { return _loader.GetManifest(name); }
        catch { return null; }
    }
}
