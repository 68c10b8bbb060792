using ValraVan.Application.Abstractions.Inbox;
using ValraVan.Domain.Aggregates;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace ValraVan.Application.Inbox;

/// <summary>
/// Default (override → code-defaults) resolution, cached per tenant. The
/// override table is runtime data — nothing invalidates the cache
/// explicitly, hence a short TTL.
/// </summary>
public sealed class VersionRuleResolver : IVersionRuleResolver
{
    /// <summary>
    /// For a tenant whose map is cached, an override edit can take up to 30 seconds to apply.
    /// </summary>
    private static readonly System.TimeSpan CacheTtl = System.TimeSpan.FromSeconds(30);

    // Code defaults used when a tenant has no override for the source/content type.
    private static readonly Dictionary<(string Source, string ContentType), VersionRule> s_defaults =
        new()
        {
            [("github", "github.push")] = new(
                "default:github.push", "patch", null, false),
            [("github", "github.pull_request.merged")] = new(
                "default:github.pull_request.merged", "minor", null, false)
        };

    private readonly IVersionRuleStore _store;
    private readonly IMemoryCache _cache;
    private readonly ILogger<VersionRuleResolver> _logger;

    public VersionRuleResolver(
        IVersionRuleStore store,
        IMemoryCache cache,
        ILogger<VersionRuleResolver> logger)
    {
        _store = store;
        _cache = cache;
        _logger = logger;
    }

    public async Task<VersionRule?> ResolveAsync(
        string tenantId, string source, string contentType,
        string? headBranch = null, CancellationToken ct = default)
    {
        var rule = await ResolveBaseAsync(tenantId, source, contentType, ct).ConfigureAwait(false);
        if (rule is null)
        {
            return null; // no rule → Ignore; never escalate for unversioned chatter
        }

        // E-Version-5 D13: when the head branch classifies to a level, that
        // level replaces the rule's own; a non-classifying branch keeps the
        // rule's level.
        var level = VersionBranchClassifier.LevelFor(headBranch);
        // Example: rule "default:github.push" on a branch that classifies to level L becomes
        // RuleId "default:github.push+branch:L" with BumpLevel L. StageTransition and LineSpawn
        // are kept.
        if (level is not null)
        {
            return rule with { RuleId = rule.RuleId + "+branch:" + level, BumpLevel = level };
        }

        return rule;
    }

    private async Task<VersionRule?> ResolveBaseAsync(
        string tenantId, string source, string contentType, CancellationToken ct)
    {
        var overrides = await GetTenantOverridesAsync(tenantId, ct).ConfigureAwait(false);
        if (overrides.TryGetValue((source, contentType), out var ov))
        {
            // A disabled or "none" override returns null without consulting the defaults, so it
            // suppresses any code default for the same key.
            if (!ov.Enabled || string.Equals(ov.BumpLevel, "none", StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            return new VersionRule(
                $"override:{ov.Id}", ov.BumpLevel, ov.StageTransition, ov.LineSpawn);
        }

        // Tuple keys compare strings ordinally and case-sensitively, so source and content type
        // must match exactly.
        return s_defaults.TryGetValue((source, contentType), out var rule) ? rule : null;
    }

    private async Task<Dictionary<(string Source, string ContentType), VersionRuleOverride>> GetTenantOverridesAsync(
        string tenantId, CancellationToken ct)
    {
        var key = "version-rules:" + tenantId;
        if (_cache.TryGetValue(key, out Dictionary<(string, string), VersionRuleOverride>? cached) && cached is not null)
        {
            return cached;
        }

        try
        {
            var list = await _store.GetForTenantAsync(tenantId, ct).ConfigureAwait(false);
            // A duplicate (Source, ContentType) pair makes ToDictionary throw. The catch then
            // falls back to code defaults for this call.
            var map = list.ToDictionary(r => (r.Source, r.ContentType), r => r);
            _cache.Set(key, map, CacheTtl);
            return map;
        }
        catch (Exception ex)
        {
            // Fail soft: a registry outage must degrade to code defaults only
            // with a logged reason, never abort the inbox process.
            _logger.LogWarning(ex, "Version-rule override load failed for tenant {TenantId}; using code defaults", tenantId);
            // This empty map is not cached, so the next call retries the store.
            return new Dictionary<(string, string), VersionRuleOverride>();
        }
    }
}
