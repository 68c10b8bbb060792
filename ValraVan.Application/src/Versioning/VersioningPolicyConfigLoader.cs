using ValraVan.Application.Abstractions.Versioning;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace ValraVan.Application.Versioning;

/// <summary>
/// Resolves the effective <see cref="VersioningPolicyConfig"/>: the work unit's stored row, then the
/// tenant-wide stored row, then the <c>Versioning:Policies</c> seed (keyed by work unit id, or
/// <c>default</c> for every work unit), then the built-in defaults.
/// </summary>
public sealed class VersioningPolicyConfigLoader : IVersioningPolicyConfigLoader
{
    public const string SectionName = "Versioning:Policies";
    public const string DefaultKey = "default";

    private readonly IVersioningPolicyStore _store;
    private readonly ILogger<VersioningPolicyConfigLoader> _logger;
    private readonly Dictionary<string, VersioningPolicyConfig> _seed;

    public VersioningPolicyConfigLoader(
        IVersioningPolicyStore store, IConfiguration configuration, ILogger<VersioningPolicyConfigLoader> logger)
    {
        _store = store;
        _logger = logger;
        _seed = new Dictionary<string, VersioningPolicyConfig>(StringComparer.Ordinal);
        foreach (var section in configuration.GetSection(SectionName).GetChildren())
        {
            var config = section.Get<VersioningPolicyConfig>() ?? new VersioningPolicyConfig();
            var (valid, error) = VersioningPolicyVocabulary.Validate(config);
            if (valid) _seed[section.Key] = config;
            else _logger.LogWarning("Ignoring versioning policy seed '{Key}': {Error}", section.Key, error);
        }
    }

    public async Task<VersioningPolicyConfig> GetAsync(string tenantId, string? workUnitId = null, CancellationToken ct = default)
    {
        var hasUnit = !string.IsNullOrWhiteSpace(workUnitId);
        if (hasUnit)
        {
            var own = await _store.GetAsync(tenantId, workUnitId!, ct).ConfigureAwait(false);
            if (own is not null) return own;
        }

        // A null work unit addresses the tenant-wide row.
        var tenantWide = await _store.GetAsync(tenantId, null!, ct).ConfigureAwait(false);
        if (tenantWide is not null) return tenantWide;

        if (hasUnit && _seed.TryGetValue(workUnitId!, out var seeded)) return seeded;
        return _seed.TryGetValue(DefaultKey, out var fallback) ? fallback : new VersioningPolicyConfig();
    }
}
