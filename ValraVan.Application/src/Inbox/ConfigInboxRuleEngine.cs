/*
 * Fills in a missing Category and CorrelationId on inbox drafts by matching regex rules against
 * the draft's title and summary. Config rules are compiled once in the constructor, and all of
 * them become correlation rules. Per-tenant DB rules are loaded through LoadDbRules, compiled, and
 * cached for 30 seconds under a tenant-prefixed key, and InvalidateTenant drops that entry. Apply
 * takes categories only from DB CategoryMark rules, while a correlation comes from the first
 * matching DB rule and falls back to the config rules. A rule with a bad pattern or a missing
 * required field is skipped during compilation, and the rest of the set still loads.
 */
using System.Text.RegularExpressions;
using ValraVan.Application.Abstractions.Inbox;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace ValraVan.Application.Inbox;

/// <summary>
/// D4: compiled regex rules from <see cref="InboxRulesOptions"/>, matched in declaration order against
/// <c>Title + ' ' + Summary</c> filtered by Source / ContentType. D4.1 merges tenant DB rules
/// (<see cref="InboxRuleType.Correlation"/> and <see cref="InboxRuleType.CategoryMark"/>) ahead of config rules.
/// Safe-by-default: each rule is only consulted when the adapter didn't set the field. No config rules
/// and no DB rules → a pure no-op. DB rules are loaded per tenant from
/// <see cref="ValraVan.Application.Abstractions.Inbox.IInboxRuleStore"/> (short TTL cache; optional).
/// </summary>
public sealed class ConfigInboxRuleEngine : IInboxRuleEngine
{
    /// <summary>
    /// Rule compiled from either source. Null Sources or ContentTypes means no filter. Template is
    /// used only by Correlation rules, and Category only by CategoryMark rules.
    /// </summary>
    private sealed record CompiledRule(string Name, Regex Pattern, IReadOnlyList<string>? Sources,
        IReadOnlyList<string>? ContentTypes, string? Template, InboxRuleType RuleType, string? Category)
    {
        /// <summary>
        /// Checks only the Source and ContentType filters, ignoring case, and the callers apply the
        /// regex. A null list lets every draft through.
        /// </summary>
        public bool Matches(InboxItemDraft draft)
        {
            if (Sources != null && !Sources.Any(s => string.Equals(s, draft.Source, StringComparison.OrdinalIgnoreCase))) return false;
            if (ContentTypes != null && !ContentTypes.Any(c => string.Equals(c, draft.ContentType, StringComparison.OrdinalIgnoreCase))) return false;
            return true;
        }

        /// <summary>
        /// Replaces each {name} placeholder with that named group's capture. For example, pattern
        /// "Order (?&lt;id&gt;\d+)" on "Order 42 shipped" with template "order-{id}" gives
        /// "order-42". A placeholder whose group did not capture stays as literal text, and "{1}"
        /// is never replaced because names must start with a letter or underscore.
        /// </summary>
        public string RenderTemplate(Match match) =>
            Regex.Replace(Template!, @"\{([A-Za-z_][A-Za-z0-9_]*)\}", m =>
            {
                var group = m.Groups[1].Value;
                var g = match.Groups[group];
                return g.Success ? g.Value : m.Value;
            });
    }

    /// <summary>
    /// Edits to DB rules can take up to this long to be seen, unless InvalidateTenant is called.
    /// </summary>
    private static readonly TimeSpan CacheTtl = TimeSpan.FromSeconds(30);
    private const string CacheKeyPrefix = "inbox-rules:";

    private readonly List<CompiledRule> _configRules;
    /// <summary>
    /// When this is null, only config rules are used.
    /// </summary>
    private readonly IInboxRuleStore? _ruleStore;
    private readonly IMemoryCache _cache;
    private readonly ILogger<ConfigInboxRuleEngine> _logger;

    public ConfigInboxRuleEngine(
        IOptions<InboxRulesOptions> options,
        IMemoryCache cache,
        ILogger<ConfigInboxRuleEngine> logger,
        IInboxRuleStore? ruleStore = null)
    {
        _logger = logger;
        _cache = cache;
        _ruleStore = ruleStore;
        // A missing Rules list is treated as empty.
        _configRules = Compile(options.Value.Rules ?? new List<InboxRuleEntry>(), logger);

        if (_configRules.Count > 0)
        {
            logger.LogInformation("Inbox rule engine loaded {Count} config rules", _configRules.Count);
        }
    }

    public InboxItemDraft Apply(InboxItemDraft draft, string tenantId)
    {
        // Null Title or Summary interpolates as empty, so a draft with neither is returned
        // unchanged.
        var haystack = $"{draft.Title} {draft.Summary}".Trim();
        if (haystack.Length == 0) return draft;

        // Short-circuit: adapter set both fields already — no further work.
        if (!string.IsNullOrEmpty(draft.Category) && !string.IsNullOrEmpty(draft.CorrelationId))
        {
            return draft;
        }

        // Loaded only after the short-circuits, so the cache and store are untouched when there is
        // nothing to fill.
        var dbRules = LoadDbRules(tenantId);
        if (dbRules.Count == 0 && _configRules.Count == 0) return draft;

        var result = draft;

        if (string.IsNullOrEmpty(result.Category))
        {
            // Only DB rules are passed here because config rules never have the CategoryMark type.
            var cat = FirstCategory(dbRules, result, haystack);
            if (cat != null) result = result with { Category = cat };
        }

        if (string.IsNullOrEmpty(result.CorrelationId))
        {
            var fromDb = FirstCorrelation(dbRules, result, haystack);
            // A DB rule wins, and config rules are consulted only when no DB rule produced a
            // non-empty value.
            var fromConfig = fromDb ?? FirstCorrelation(_configRules, result, haystack);
            if (fromConfig != null) result = result with { CorrelationId = fromConfig };
        }

        return result;
    }

    private string? FirstCorrelation(IReadOnlyList<CompiledRule> rules, InboxItemDraft draft, string haystack)
    {
        foreach (var rule in rules)
        {
            if (rule.RuleType != InboxRuleType.Correlation) continue;
            if (!rule.Matches(draft)) continue;

            var match = rule.Pattern.Match(haystack);
            if (!match.Success) continue;

            var correlation = rule.RenderTemplate(match);
            // An empty rendering, e.g. template "{a}" where group a captured "", does not stop the
            // scan, so the next rule is tried.
            if (correlation.Length > 0)
            {
                _logger.LogDebug("Inbox rule '{Rule}' set correlation {Correlation} on {Source}/{ContentType}",
                    rule.Name, correlation, draft.Source, draft.ContentType);
                return correlation;
            }
        }

        return null;
    }

    private string? FirstCategory(IReadOnlyList<CompiledRule> rules, InboxItemDraft draft, string haystack)
    {
        foreach (var rule in rules)
        {
            if (rule.RuleType != InboxRuleType.CategoryMark) continue;
            // Rows without a category are already dropped in CompileEntities.
            if (string.IsNullOrEmpty(rule.Category)) continue;
            if (!rule.Matches(draft)) continue;
            if (!rule.Pattern.IsMatch(haystack)) continue;

            _logger.LogDebug("Inbox rule '{Rule}' set category {Category} on {Source}/{ContentType}",
                rule.Name, rule.Category, draft.Source, draft.ContentType);
            return rule.Category;
        }

        return null;
    }

    public void InvalidateTenant(string tenantId)
    {
        // The next Apply for this tenant reloads rules from the store.
        _cache.Remove(CacheKeyPrefix + tenantId);
    }

    private IReadOnlyList<CompiledRule> LoadDbRules(string tenantId)
    {
        // With no store or no tenant, an empty list is returned and nothing is cached.
        if (_ruleStore == null || string.IsNullOrEmpty(tenantId)) return Array.Empty<CompiledRule>();

        return _cache.GetOrCreate(CacheKeyPrefix + tenantId, entry =>
        {
            // A failed load also caches its empty list for the TTL, so the store is not re-queried
            // for that tenant until the entry expires.
            entry.AbsoluteExpirationRelativeToNow = CacheTtl;
            try
            {
                return CompileEntities(_ruleStore.GetEnabledRules(tenantId), _logger);
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "Inbox rule DB load failed for {Tenant} — using config rules only", tenantId);
                return (IReadOnlyList<CompiledRule>)Array.Empty<CompiledRule>();
            }
        }) ?? Array.Empty<CompiledRule>();
    }

    private static List<CompiledRule> CompileEntities(IEnumerable<InboxRuleRecord> rows, ILogger logger)
    {
        var compiled = new List<CompiledRule>();
        foreach (var r in rows)
        {
            // A row needs a pattern, plus a template for Correlation or a category for
            // CategoryMark.
            if (string.IsNullOrWhiteSpace(r.TitlePattern)) continue;
            // Null or unrecognised type text is treated as Correlation.
            var ruleType = ParseRuleType(r.RuleType);
            if (ruleType == InboxRuleType.Correlation && string.IsNullOrWhiteSpace(r.CorrelationTemplate)) continue;
            if (ruleType == InboxRuleType.CategoryMark && string.IsNullOrWhiteSpace(r.Category)) continue;
            // View and ApprovalGate rows are skipped because this engine only fills category and
            // correlation.
            if (ruleType is InboxRuleType.View or InboxRuleType.ApprovalGate) continue;
            try
            {
                // The 50 ms timeout bounds each match against a pattern.
                var regex = new Regex(r.TitlePattern,
                    RegexOptions.Compiled | RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(50));
                // Empty or malformed JSON yields an empty list, which becomes a null filter below
                // and matches every draft.
                var sources = SafeJsonList(r.SourcesJson);
                var contentTypes = SafeJsonList(r.ContentTypesJson);
                // The pattern text stands in for a missing name in log messages.
                compiled.Add(new CompiledRule(
                    string.IsNullOrEmpty(r.Name) ? r.TitlePattern : r.Name,
                    regex,
                    sources.Count > 0 ? sources : null,
                    contentTypes.Count > 0 ? contentTypes : null,
                    r.CorrelationTemplate,
                    ruleType,
                    r.Category));
            }
            catch (Exception ex)
            {
                // Only this row is skipped, for example when the regex is invalid, and the other
                // rows still compile.
                logger.LogWarning(ex, "Failed to compile DB inbox rule {Id} pattern '{Pattern}' — skipping",
                    r.Id, r.TitlePattern);
            }
        }

        return compiled;
    }

    private static List<string> SafeJsonList(string? json)
    {
        // Both a blank value and "[]" give an empty list without deserializing, and a JSON null
        // also ends up empty.
        if (string.IsNullOrWhiteSpace(json) || json == "[]") return new List<string>();
        try
        {
            return System.Text.Json.JsonSerializer.Deserialize<List<string>>(json) ?? new List<string>();
        }
        catch
        {
            return new List<string>();
        }
    }

    private static List<CompiledRule> Compile(List<InboxRuleEntry> entries, ILogger logger)
    {
        var compiled = new List<CompiledRule>(entries.Count);
        foreach (var e in entries)
        {
            // Config entries need both a pattern and a template, because every one becomes a
            // Correlation rule.
            if (string.IsNullOrWhiteSpace(e.TitlePattern) || string.IsNullOrWhiteSpace(e.CorrelationTemplate)) continue;
            try
            {
                // Compiled + culture-invariant so matching is fast and deterministic across hosts.
                var regex = new Regex(
                    e.TitlePattern,
                    RegexOptions.Compiled | RegexOptions.CultureInvariant,
                    TimeSpan.FromMilliseconds(50));

                compiled.Add(new CompiledRule(
                    string.IsNullOrEmpty(e.Name) ? e.TitlePattern : e.Name,
                    regex,
                    e.Sources?.Count > 0 ? e.Sources : null,
                    e.ContentTypes?.Count > 0 ? e.ContentTypes : null,
                    e.CorrelationTemplate,
                    InboxRuleType.Correlation,
                    Category: null));
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "Failed to compile inbox rule '{Name}' pattern '{Pattern}' — skipping",
                    e.Name, e.TitlePattern);
            }
        }

        return compiled;
    }

    /// <summary>
    /// Parsing ignores case and falls back to Correlation for null or unrecognised text.
    /// </summary>
    private static InboxRuleType ParseRuleType(string? value)
        => Enum.TryParse<InboxRuleType>(value, ignoreCase: true, out var t) ? t : InboxRuleType.Correlation;
}
