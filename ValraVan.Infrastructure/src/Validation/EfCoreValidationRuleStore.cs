/*
 * Keeps validation rules as an append-only version log in the database, one row per version
 * holding the rule serialized as camel-case JSON. AppendVersionAsync writes the next numbered row.
 * GetActiveAsync reduces a plugin's rows to the rules currently visible, and GetHistoryAsync lists
 * every version of one rule code, newest first. Both readers turn rows back into rules through
 * ToVersion, and each call opens and disposes its own context from the factory.
 */
using System.Text.Json;
using ValraVan.Storage.EfCore;
using ValraVan.Storage.EfCore.Entities;
using ValraVan.Plugin.Abstractions.Validation;
using ValraVan.SharedKernel;
using ValraVan.Validation.Application;
using Microsoft.EntityFrameworkCore;

namespace ValraVan.Infrastructure.Validation;

/// <summary>EF-Core-backed per-plugin validation rule store (Ph3). Tenant-scoped by the
/// <c>tenantId</c> argument; <see cref="AppendVersionAsync"/> computes the
/// next version per <c>(tenant, pluginKey, ruleCode)</c> and never mutates a prior row.</summary>
public sealed class EfCoreValidationRuleStore : IValidationRuleStore
{
    private IDbContextFactory<ValraVanDbContext> _factory;

    public EfCoreValidationRuleStore(IDbContextFactory<ValraVanDbContext> dbFactory)
        => _factory = dbFactory;

    public async Task<IReadOnlyList<ValidationRuleVersion>> GetActiveAsync(
        string tenantId, string pluginKey, CancellationToken ct = default)
    {
        await using var ctx = await _factory.CreateDbContextAsync(ct).ConfigureAwait(false);

        // Take the highest version per RuleCode in memory (small N); a retired head hides the rule.
        var rows = await ctx.ValidationRuleVersions
            .Where(r => r.TenantId == tenantId && r.PluginKey == pluginKey)
            .ToListAsync(ct).ConfigureAwait(false);

        // For rows A v1, A v2 and B v1 with A v2 retired, the heads are A v2 and B v1, so A drops
        // out and only B is returned. A head whose JSON deserializes to null is dropped as well,
        // with no fallback to an older version.
        return [.. rows.GroupBy(r => r.RuleCode)
                       .Select(g => g.OrderByDescending(r => r.Version).First())
                       .Where(r => !r.Retired)
                       .Select(ToVersion)
                       .Where(v => v is not null)
                       .Select(v => v!)
                       .OrderBy(v => v.Rule.Code)];
    }

    public async Task<IReadOnlyList<ValidationRuleVersion>> GetHistoryAsync(
        string tenantId, string ruleCode, CancellationToken ct = default)
    {
        await using var ctx = await _factory.CreateDbContextAsync(ct).ConfigureAwait(false);

        var rows = await ctx.ValidationRuleVersions
            .Where(r => r.TenantId == tenantId && r.RuleCode == ruleCode)
            .OrderByDescending(r => r.Version)
            .ToListAsync(ct).ConfigureAwait(false);

        // Keeps the descending version order from the query, skipping rows that deserialize to
        // null.
        return [.. rows.Select(ToVersion).Where(v => v is not null).Select(v => v!)];
    }

    public async Task<int> AppendVersionAsync(
        string tenantId, ValidationRule rule, bool retired = false, CancellationToken ct = default)
    {
        await using var ctx = await _factory.CreateDbContextAsync(ct).ConfigureAwait(false);

        // The cast to int? makes MaxAsync yield null instead of throwing when no row matches.
        var max = await ctx.ValidationRuleVersions
            .Where(r => r.TenantId == tenantId && r.PluginKey == rule.PluginKey && r.RuleCode == rule.Code)
            .Select(r => (int?)r.Version)
            .MaxAsync(ct).ConfigureAwait(false);

        // With no prior rows the result is 1; with prior versions 1 to 3 it is 4.
        var next = (max ?? 0) + 1;

        // The whole rule is stored as JSON with the same serializer options that ToVersion uses to
        // read it back.
        ctx.ValidationRuleVersions.Add(new ValidationRuleVersionEntity
        {
            TenantId = tenantId,
            PluginKey = rule.PluginKey,
            RuleCode = rule.Code,
            Version = next,
            RuleJson = JsonSerializer.Serialize(rule, SafeJson.CamelCase),
            Retired = retired,
            CreatedAt = DateTime.UtcNow,
        });

        await ctx.SaveChangesAsync(ct).ConfigureAwait(false);
        return next;
    }

    private static ValidationRuleVersion? ToVersion(ValidationRuleVersionEntity row)
    {
        // Malformed JSON throws JsonException out of the calling read; only a literal null result
        // is mapped to null.
        var rule = JsonSerializer.Deserialize<ValidationRule>(row.RuleJson, SafeJson.CamelCase);
        return rule is null ? null : new ValidationRuleVersion(rule, row.Version, row.Retired, row.CreatedAt);
    }
}
