using System.Collections.Concurrent;
using ValraVan.Plugin.Abstractions;
using ValraVan.Plugin.Abstractions.Consent;
using ValraVan.Plugin.Abstractions.Manifest;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace ValraVan.Plugin.Host.Consent;

/// <summary>
/// Merges rules from three tiers in priority order (lowest → highest):
///   1. System defaults  — internal least-privilege baseline
///   2. Plugin manifest  — operation_categories consent declarations from plugin.json
///   3. Admin policy     — site-wide overrides from configuration
///
/// Invalidates cache when the consent store or plugin manifests change.
/// </summary>
public sealed class ConsentRuleMerger : IConsentRuleMerger, IDisposable
{
    private readonly IConsentStore _store;
    private readonly IPluginLoader? _loader;
    private readonly IConfiguration? _configuration;
    private readonly ILogger _logger;
    private readonly ConcurrentDictionary<string, IReadOnlyList<ConsentRule>> _cache
        = new(StringComparer.OrdinalIgnoreCase);
    private int _cacheVersion;

    public ConsentRuleMerger(
        IConsentStore store,
        IConfiguration? configuration,
        ILogger<ConsentRuleMerger>? logger = null,
        IPluginLoader? loader = null)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _loader = loader;
        _configuration = configuration;
        _logger = logger ?? Microsoft.Extensions.Logging.Abstractions.NullLogger<ConsentRuleMerger>.Instance;

        // Invalidate cache when store changes
        _store.RulesChanged += OnRulesChanged;

        // Also invalidate cache when plugin manifests change (rescan / hot-swap)
        if (_loader != null)
            _loader.PluginsChanged += OnPluginManifestChanged;
    }

    private void OnPluginManifestChanged(object? sender, PluginLoaderChangedEventArgs e)
    {
        OnRulesChanged(e.PluginName);
    }

    public async Task<IReadOnlyList<ConsentRule>> GetEffectiveRulesAsync(
        string pluginName, CancellationToken ct = default)
    {
        // Return cached value if valid
        if (_cache.TryGetValue(pluginName, out var cached))
            return cached;

        var version = Volatile.Read(ref _cacheVersion);
        var merged = await MergeRulesAsync(pluginName, ct).ConfigureAwait(false);
        if (_cache.TryAdd(pluginName, merged) && Volatile.Read(ref _cacheVersion) != version)
            _cache.TryRemove(pluginName, out _);
        return merged;
    }

    public async Task<IReadOnlyList<ConsentRule>> GetEffectiveRulesAsync(
        string pluginName, string? userId, string? tenantId, CancellationToken ct = default)
    {
        // Per-user rules are cached under a key combining plugin, user and tenant
        var cacheKey = $"{pluginName}|{userId}|{tenantId}";
        if (_cache.TryGetValue(cacheKey, out var cached))
            return cached;

        var version = Volatile.Read(ref _cacheVersion);
        var merged = await MergeRulesAsync(pluginName, userId, tenantId, ct).ConfigureAwait(false);
        if (_cache.TryAdd(cacheKey, merged) && Volatile.Read(ref _cacheVersion) != version)
            _cache.TryRemove(cacheKey, out _);
        return merged;
    }

    private async Task<IReadOnlyList<ConsentRule>> MergeRulesAsync(
        string pluginName, CancellationToken ct)
    {
        var rules = new List<ConsentRule>(SystemConsentDefaults.Rules);

        // Load manifest-declared operation_categories → add as manifest-tier rules
        var manifestRules = LoadManifestConsentRules(pluginName);
        rules.AddRange(manifestRules);

        // Load admin policy → add as admin-tier rules
        var adminRules = LoadAdminRules();
        rules.AddRange(adminRules);

        // Load user rules from store
        var userRules = await _store.GetRulesAsync(pluginName, ct).ConfigureAwait(false);
        ApplyUserRulesWithAdminOverride(rules, adminRules, userRules, pluginName);

        return rules;
    }

    private async Task<IReadOnlyList<ConsentRule>> MergeRulesAsync(
        string pluginName, string? userId, string? tenantId, CancellationToken ct)
    {
        var rules = new List<ConsentRule>(SystemConsentDefaults.Rules);

        // Load manifest-declared operation_categories → add as manifest-tier rules
        var manifestRules = LoadManifestConsentRules(pluginName);
        rules.AddRange(manifestRules);

        var adminRules = LoadAdminRules();
        rules.AddRange(adminRules);

        // Load per-user rules from store
        var userRules = await _store.GetRulesAsync(pluginName, userId, tenantId, ct)
            .ConfigureAwait(false);

        ApplyUserRulesWithAdminOverride(rules, adminRules, userRules, pluginName);

        return rules;
    }

    /// <summary>
    /// Reads the plugin's <c>manifest.json</c> via the loader and converts each
    /// <see cref="OperationCategoryDef"/> into a <see cref="ConsentRule"/> with
    /// <see cref="ConsentRuleSource.Manifest"/>.
    ///
    /// The manifest value (<c>consent</c>) maps to a <see cref="ConsentLevel"/>:
    ///   "always"/"allow"   → Allow   (consent silently granted)
    ///   "prompt"/"ask"     → Prompt
    ///   "otp"              → Otp
    ///   "never"/"block"/"deny" → Block
    ///
    /// Returns an empty list when the loader is absent (hub/test environment)
    /// or when the plugin has no manifest (bundled default — unchanged behaviour).
    /// </summary>
    private List<ConsentRule> LoadManifestConsentRules(string pluginName)
    {
        if (_loader is null) return [];

        PluginManifest? manifest;
        try { manifest = _loader.GetManifest(pluginName); }
        catch (Exception ex)
        {
            _logger.LogDebug(ex,
                "Manifest fetch failed for {Plugin} during consent merge — falling back to system defaults",
                pluginName);
            return [];
        }

        var opCategories = manifest?.OperationCategoryDefs;
        if (opCategories is null || opCategories.Count == 0) return [];

        var result = new List<ConsentRule>(opCategories.Count);
        foreach (var def in opCategories)
        {
            if (string.IsNullOrWhiteSpace(def.Key) || string.IsNullOrWhiteSpace(def.Consent))
                continue;

            // Normalise the consent string to a ConsentLevel
            var level = def.Consent.ToLowerInvariant() switch
            {
                "always" or "allow" => ConsentLevel.Allow,   // silent granted
                "prompt" or "ask"   => ConsentLevel.Prompt,
                "otp"               => ConsentLevel.Otp,      // require OTP additionally
                "never" or "block" or "deny" => ConsentLevel.Block,
                _                   => (ConsentLevel?)null
            };

            if (level is null)
            {
                _logger.LogWarning(
                    "Plugin {Plugin} op {Key}: unrecognised consent value '{Consent}' — ignoring",
                    pluginName, def.Key, def.Consent);
                continue;
            }

            result.Add(new ConsentRule
            {
                PluginName      = pluginName,
                OperationString = def.Key,   // ConsentRule matches by string key first
                Operation       = null,
                Level           = level.Value,
                Source          = ConsentRuleSource.Manifest,
            });
        }
        return result;
    }

    private static void ApplyUserRulesWithAdminOverride(
        List<ConsentRule> rules,
        List<ConsentRule> adminRules,
        IReadOnlyList<ConsentRule> userRules,
        string pluginName)
    {
        // Admin-sourced rules kept in the store take part in the admin tier
        var storedAdmin = userRules.Where(r => r.Source == ConsentRuleSource.Admin && !r.IsExpired).ToList();
        var effectiveAdmin = adminRules.Concat(storedAdmin).ToList();

        foreach (var stored in storedAdmin)
            rules.Add(stored);

        foreach (var userRule in userRules)
        {
            if (userRule.IsExpired)
            {
                // Expired user rule: do not add (absence falls through to admin/manifest/default)
                continue;
            }

            if (userRule.Source == ConsentRuleSource.Admin)
            {
                // Already added with the admin tier
                continue;
            }

            // Admin Block always wins over user Allow
            var adminConflict = effectiveAdmin
                .Where(a => a.Matches(
                    userRule.PluginName ?? pluginName,
                    userRule.Capability ?? "",
                    userRule.Operation ?? PluginOperation.Read))
                .OrderByDescending(a => a.Specificity)
                .FirstOrDefault();

            if (adminConflict is { Level: ConsentLevel.Block })
                continue; // admin wins

            if (adminConflict is { Level: ConsentLevel.Prompt } && userRule.Level == ConsentLevel.Allow)
                continue; // admin prompt overrides user allow

            rules.Add(userRule);
        }
    }

    /// <summary>
    /// Loads admin policy rules from IConfiguration.
    /// Expected section: "PluginPolicy:ConsentRules" — array of objects with
    /// PluginName, Capability, Operation, Level.
    /// </summary>
    private List<ConsentRule> LoadAdminRules()
    {
        var rules = new List<ConsentRule>();

        var section = _configuration?.GetSection("PluginPolicy:ConsentRules");
        if (section is null || !section.Exists())
            return rules;

        foreach (var child in section.GetChildren())
        {
            var opStr = child["Operation"];
            var levelStr = child["Level"];

            if (levelStr is null) continue;
            if (!Enum.TryParse<ConsentLevel>(levelStr, ignoreCase: true, out var level))
            {
                _logger.LogWarning("Invalid consent level '{Level}' in admin policy rule {Key}, skipping",
                    levelStr, child.Key);
                continue;
            }

            PluginOperation? op = null;
            if (opStr is not null)
            {
                if (!Enum.TryParse<PluginOperation>(opStr, ignoreCase: true, out var parsedOp))
                {
                    _logger.LogWarning("Invalid operation '{Operation}' in admin policy rule {Key}, skipping",
                        opStr, child.Key);
                    continue;
                }
                op = parsedOp;
            }

            rules.Add(new ConsentRule
            {
                PluginName = child["PluginName"],
                Capability = child["Capability"],
                Operation = op,
                Level = level,
                Source = ConsentRuleSource.Admin,
                // ExpiresAt intentionally not parsed from config — static admin policy never expires
            });
        }
        return rules;
    }

    private void OnRulesChanged(string? pluginName)
    {
        Interlocked.Increment(ref _cacheVersion);
        if (pluginName is null)
        {
            _cache.Clear();
            return;
        }

        // Invalidate all cache entries for this plugin, including per-user ones
        foreach (var key in _cache.Keys.Where(k =>
            k.Equals(pluginName, StringComparison.OrdinalIgnoreCase)
            || k.StartsWith(pluginName + "|", StringComparison.OrdinalIgnoreCase)).ToList())
        {
            _cache.TryRemove(key, out _);
        }
    }

    public void Dispose()
    {
        _store.RulesChanged -= OnRulesChanged;
        if (_loader != null)
            _loader.PluginsChanged -= OnPluginManifestChanged;
    }
}
