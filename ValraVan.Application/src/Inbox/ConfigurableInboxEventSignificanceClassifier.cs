/*
 * Chooses an inbox event's behavior from a per-tenant override keyed by the trimmed content type,
 * and otherwise from the default classifier. Overrides are read from the store into a
 * case-insensitive dictionary cached for 30 seconds per tenant. InvalidateTenant removes that
 * entry so the next Classify reloads it. A store failure is logged and cached as an empty
 * dictionary, so defaults apply until the entry expires.
 */
using ValraVan.Application.Abstractions.Inbox;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;

namespace ValraVan.Application.Inbox;

/// <summary>
/// D4.1: applies tenant overrides from <see cref="IInboxEventTypeOverrideStore"/> on top of
/// <see cref="DefaultInboxEventSignificanceClassifier"/>. Cache TTL 30 s — act on a fresh browser reload.
/// </summary>
public sealed class ConfigurableInboxEventSignificanceClassifier : IInboxEventSignificanceClassifier
{
    /// <summary>
    /// Override edits can take up to this long to apply, unless InvalidateTenant is called.
    /// </summary>
    private static readonly TimeSpan CacheTtl = TimeSpan.FromSeconds(30);
    private const string CacheKeyPrefix = "inbox-significance:";

    private readonly IInboxEventTypeOverrideStore _overrideStore;
    private readonly IMemoryCache _cache;
    private readonly DefaultInboxEventSignificanceClassifier _default;
    private readonly ILogger<ConfigurableInboxEventSignificanceClassifier> _logger;

    public ConfigurableInboxEventSignificanceClassifier(
        IInboxEventTypeOverrideStore overrideStore,
        IMemoryCache cache,
        ILogger<ConfigurableInboxEventSignificanceClassifier> logger)
    {
        _overrideStore = overrideStore;
        _cache = cache;
        // The fallback classifier is created here rather than injected.
        _default = new DefaultInboxEventSignificanceClassifier();
        _logger = logger;
    }

    public InboxEventBehavior Classify(string? contentType, string? source, string? tenantId)
    {
        // Without a tenant or a non-blank content type, the cache is skipped and the default
        // decides.
        if (!string.IsNullOrEmpty(tenantId) && !string.IsNullOrWhiteSpace(contentType))
        {
            var overrides = LoadOverrides(tenantId);
            // Keys are trimmed on both sides, and the comparer ignores case, so " Invoice "
            // matches a row stored as "invoice".
            var key = contentType.Trim();
            if (overrides.TryGetValue(key, out var behavior))
            {
                return behavior;
            }
        }

        // The fallback receives the original, untrimmed content type.
        return _default.Classify(contentType, source, tenantId);
    }

    public void InvalidateTenant(string tenantId)
    {
        _cache.Remove(CacheKeyPrefix + tenantId);
    }

    private IReadOnlyDictionary<string, InboxEventBehavior> LoadOverrides(string tenantId)
    {
        return _cache.GetOrCreate(CacheKeyPrefix + tenantId, entry =>
        {
            entry.AbsoluteExpirationRelativeToNow = CacheTtl;
            try
            {
                var rows = _overrideStore.GetOverrides(tenantId);
                var dict = new Dictionary<string, InboxEventBehavior>(StringComparer.OrdinalIgnoreCase);
                foreach (var r in rows)
                {
                    if (string.IsNullOrWhiteSpace(r.ContentType)) continue;
                    // With duplicate content types, the later row wins, and unparseable behavior
                    // text becomes Ignore.
                    dict[r.ContentType.Trim()] = ParseBehavior(r.Behavior);
                }

                return dict;
            }
            catch (Exception ex)
            {
                // The failure is logged only at debug level, and the empty result is cached like a
                // normal load.
                _logger.LogDebug(ex, "Inbox event-type overrides load failed for {Tenant} — using defaults only", tenantId);
                return new Dictionary<string, InboxEventBehavior>(StringComparer.OrdinalIgnoreCase);
            }
        })!;
    }

    /// <summary>
    /// Parsing ignores case. Null or unrecognised text falls back to Ignore.
    /// </summary>
    public static InboxEventBehavior ParseBehavior(string? value)
        => Enum.TryParse<InboxEventBehavior>(value, ignoreCase: true, out var b)
            ? b
            : InboxEventBehavior.Ignore;
}
