/*
 * Supplies semantic tuning settings by starting from the defaults of a new SemanticTuningConfig
 * and overriding each listed property with a string read from an optional configuration reader and
 * parsed for its type. GetAsync serves a cached copy under one key and otherwise runs LoadAsync
 * and stores its result, so a changed override can take up to sixty seconds to show. If any read
 * throws, the warning is logged and the untouched defaults are returned, never a partly overridden
 * config. The Dbl, Int, Bool and Str helpers fall back to the default for a key whose value is
 * missing or unparseable.
 */
using ValraVan.Configuration.Abstractions;
using ValraVan.Application.Abstractions.Semantic;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;

namespace ValraVan.Application.Semantic;

/// <summary>
/// Configuration adapter for <see cref="ISemanticTuningConfigLoader"/>.
/// </summary>
public sealed class SemanticTuningConfigLoader : ISemanticTuningConfigLoader
{
    /// <summary>
    /// One key covers the whole config, so every setting is cached and refreshed together as a
    /// single entry.
    /// </summary>
    private const string CacheKey = "semantic:tuning-config";
    /// <summary>
    /// Passed to Set as an expiry relative to the time of storing, so an entry lapses sixty seconds
    /// after it was written, however often it is read.
    /// </summary>
    private static readonly TimeSpan CacheTtl = TimeSpan.FromSeconds(60);

    private readonly IMemoryCache _cache;
    /// <summary>
    /// Optional; when it is null, LoadAsync returns defaults before any helper runs, which is what
    /// the helpers' null-forgiving use of it relies on.
    /// </summary>
    private readonly IConfigurationReader? _reader;
    private readonly ILogger<SemanticTuningConfigLoader> _logger;

    /// <summary>
    /// Initializes a new instance of the <see cref="SemanticTuningConfigLoader"/> class.
    /// </summary>
    /// <param name="cache">The memory cache.</param>
    /// <param name="logger">The logger.</param>
    /// <param name="reader">The configuration reader.</param>
    public SemanticTuningConfigLoader(IMemoryCache cache, ILogger<SemanticTuningConfigLoader> logger, IConfigurationReader? reader = null)
    {
        _cache = cache ?? throw new ArgumentNullException(nameof(cache));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _reader = reader;
    }

    /// <inheritdoc />
    public async Task<SemanticTuningConfig> GetAsync(CancellationToken cancellationToken = default)
    {
        // A null stored under the key counts as a miss. Callers that miss at the same moment each
        // run LoadAsync, and the last Set wins.
        if (_cache.TryGetValue(CacheKey, out SemanticTuningConfig? cached) && cached is not null)
        {
            return cached;
        }
        var loaded = await LoadAsync(cancellationToken).ConfigureAwait(false);
        // Defaults returned after a failed read are cached as well, so a failing store is not
        // asked again until this entry expires.
        _cache.Set(CacheKey, loaded, CacheTtl);
        return loaded;
    }

    private async Task<SemanticTuningConfig> LoadAsync(CancellationToken ct)
    {
        // Its property values are each key's fallback, and it is the result when there is no
        // reader or a read throws.
        var d = new SemanticTuningConfig();
        if (_reader is null) return d;
        try
        {
            // The with expression copies d and replaces only the listed properties. Each key is
            // awaited before the next is fetched, in the order shown, and the record is built only
            // after all reads succeed.
            var o = d with
            {
                SimilarExperienceMinScore = await Dbl("semantic:SimilarExperienceMinScore", d.SimilarExperienceMinScore, ct).ConfigureAwait(false),
                ContinuumMinScore = await Dbl("semantic:ContinuumMinScore", d.ContinuumMinScore, ct).ConfigureAwait(false),
                FocusItemMinScore = await Dbl("semantic:FocusItemMinScore", d.FocusItemMinScore, ct).ConfigureAwait(false),
                DefaultLimit = await Int("semantic:DefaultLimit", d.DefaultLimit, ct).ConfigureAwait(false),
                GraphInclude = await Int("semantic:GraphInclude", d.GraphInclude, ct).ConfigureAwait(false),
                GraphDepth = await Int("semantic:GraphDepth", d.GraphDepth, ct).ConfigureAwait(false),
                RerankerMode = await Str("semantic:RerankerMode", d.RerankerMode, ct).ConfigureAwait(false),
                ScoringMode = await Str("semantic:ScoringMode", d.ScoringMode, ct).ConfigureAwait(false),
                RerankBlendWeight = await Dbl("semantic:RerankBlendWeight", d.RerankBlendWeight, ct).ConfigureAwait(false),
                RerankApplyToSoftLinks = await Bool("semantic:RerankApplyToSoftLinks", d.RerankApplyToSoftLinks, ct).ConfigureAwait(false),
                RerankSoftLinkTopN = await Int("semantic:RerankSoftLinkTopN", d.RerankSoftLinkTopN, ct).ConfigureAwait(false),
                SoftLinkConfidenceBase = await Dbl("semantic:SoftLinkConfidenceBase", d.SoftLinkConfidenceBase, ct).ConfigureAwait(false),
                SoftLinkConfidenceRange = await Dbl("semantic:SoftLinkConfidenceRange", d.SoftLinkConfidenceRange, ct).ConfigureAwait(false),
                SoftLinkRecencyDecayDays = await Dbl("semantic:SoftLinkRecencyDecayDays", d.SoftLinkRecencyDecayDays, ct).ConfigureAwait(false),
                SoftLinkTagAffinityBoost = await Dbl("semantic:SoftLinkTagAffinityBoost", d.SoftLinkTagAffinityBoost, ct).ConfigureAwait(false),
                SoftLinkMaxPerNode = await Int("semantic:SoftLinkMaxPerNode", d.SoftLinkMaxPerNode, ct).ConfigureAwait(false),
                SoftLinkMutualSelectionOnly = await Bool("semantic:SoftLinkMutualSelectionOnly", d.SoftLinkMutualSelectionOnly, ct).ConfigureAwait(false),
                StrongLinkMinTagOverlap = await Dbl("semantic:StrongLinkMinTagOverlap", d.StrongLinkMinTagOverlap, ct).ConfigureAwait(false),
                StrongLinkConfidenceBase = await Dbl("semantic:StrongLinkConfidenceBase", d.StrongLinkConfidenceBase, ct).ConfigureAwait(false),
                StrongLinkConfidenceRange = await Dbl("semantic:StrongLinkConfidenceRange", d.StrongLinkConfidenceRange, ct).ConfigureAwait(false),
                StrongLinkMaxTagDocumentFrequency = await Dbl("semantic:StrongLinkMaxTagDocumentFrequency", d.StrongLinkMaxTagDocumentFrequency, ct).ConfigureAwait(false),
                IncludeHardLinks = await Bool("semantic:IncludeHardLinks", d.IncludeHardLinks, ct).ConfigureAwait(false),
                IncludeStrongLinks = await Bool("semantic:IncludeStrongLinks", d.IncludeStrongLinks, ct).ConfigureAwait(false),
                IncludeSoftLinks = await Bool("semantic:IncludeSoftLinks", d.IncludeSoftLinks, ct).ConfigureAwait(false),
            };
            return o;
        }
        catch (Exception ex)
        {
            // This catch also takes OperationCanceledException, so a cancelled token yields
            // defaults instead of propagating.
            _logger.LogWarning(ex, "Failed to read semantic tuning overrides; using defaults");
            return d;
        }
    }

    /// <summary>
    /// Float style with invariant culture accepts "0.75" and "1e-2", but "0,75" falls back.
    /// </summary>
    private async Task<double> Dbl(string key, double fallback, CancellationToken ct)
        => double.TryParse(
            await _reader!.GetAsync<string>(key, null, ct).ConfigureAwait(false),
            System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture,
            out var v) ? v : fallback;

    /// <summary>
    /// Integer style allows surrounding whitespace and a sign but no decimal point, so "5.0" or a
    /// value beyond int range falls back.
    /// </summary>
    private async Task<int> Int(string key, int fallback, CancellationToken ct)
        => int.TryParse(
            await _reader!.GetAsync<string>(key, null, ct).ConfigureAwait(false),
            System.Globalization.NumberStyles.Integer,
            System.Globalization.CultureInfo.InvariantCulture,
            out var v) ? v : fallback;

    /// <summary>
    /// Accepts "true" or "false" in any case; "1" or "yes" fall back.
    /// </summary>
    private async Task<bool> Bool(string key, bool fallback, CancellationToken ct)
        => bool.TryParse(await _reader!.GetAsync<string>(key, null, ct).ConfigureAwait(false), out var v) ? v : fallback;

    private async Task<string> Str(string key, string fallback, CancellationToken ct)
    {
        var v = await _reader!.GetAsync<string>(key, null, ct).ConfigureAwait(false);
        // Blank or whitespace-only values count as unset; any other value is returned as read,
        // untrimmed.
        return string.IsNullOrWhiteSpace(v) ? fallback : v;
    }
}
