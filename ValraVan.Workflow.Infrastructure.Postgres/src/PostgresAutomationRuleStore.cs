/*
 * Persists automation rules in Postgres through the EF Core context, one row per tenant and rule
 * id. Each row holds the whole rule as JSON plus copies of the enabled flag, trigger kind and
 * trigger filter, so queries can filter without parsing JSON. Every read turns rows back into
 * rules through Map, which takes the enabled flag from its column rather than from the JSON.
 * Writes find the row by tenant and id first, then add, change or remove it and save.
 */
using System.Linq;
using System.Linq.Expressions;
using System.Text.Json;
using ValraVan.Workflow.Abstractions;
using ValraVan.Workflow.Application;
using Microsoft.EntityFrameworkCore;

namespace ValraVan.Workflow.Infrastructure.Postgres;

public sealed class PostgresAutomationRuleStore : IAutomationRuleStore
{
    private readonly WorkflowDbContext _db;

    public PostgresAutomationRuleStore(WorkflowDbContext db) => _db = db;

    public async Task<IReadOnlyList<AutomationRule>> GetEnabledByKindAsync(
        IReadOnlyList<string> tenantIds, string kind,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(tenantIds);
        ArgumentException.ThrowIfNullOrWhiteSpace(kind);

        // Matching on the trigger kind is exact, and the rows can come from any tenant in the
        // list. An empty tenant list matches no rows.
        var rows = await _db.AutomationRules.Where(r =>
            r.Enabled && r.TriggerKind == kind && tenantIds.Contains(r.TenantId))
            .ToListAsync(ct).ConfigureAwait(false);
        // Map throws on a row whose JSON cannot be read, so one bad row fails the whole call.
        return rows.Select(Map).ToList();
    }

    public async Task<IReadOnlyList<AutomationRule>> ListAsync(
        string tenantId, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(tenantId);
        var rows = await _db.AutomationRules.Where(r => r.TenantId == tenantId)
            .ToListAsync(ct).ConfigureAwait(false);
        return rows.Select(Map).ToList();
    }

    public async Task<AutomationRule?> GetAsync(
        string tenantId, string id, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(tenantId);
        ArgumentException.ThrowIfNullOrWhiteSpace(id);
        var row = await _db.AutomationRules.FirstOrDefaultAsync(
            r => r.TenantId == tenantId && r.Id == id, ct).ConfigureAwait(false);
        return row is null ? null : Map(row);
    }

    public async Task UpsertAsync(AutomationRule rule, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(rule);
        // The JSON holds the full rule, including Enabled and Trigger. The columns written below
        // must carry the same values so that filtered queries agree with what Map returns.
        var json = JsonSerializer.Serialize(rule, WorkflowSerialization.Options);
        var row = await _db.AutomationRules.FirstOrDefaultAsync(
            r => r.TenantId == rule.TenantId && r.Id == rule.Id, ct).ConfigureAwait(false);
        // A missing row is inserted. An existing tracked row is changed in place and written by
        // the same SaveChangesAsync call.
        if (row is null)
        {
            _db.AutomationRules.Add(new AutomationRuleRow
            {
                TenantId = rule.TenantId, Id = rule.Id, Enabled = rule.Enabled,
                TriggerKind = rule.Trigger.Kind, TriggerFilter = rule.Trigger.Filter,
                RuleJson = json, UpdatedAt = DateTime.UtcNow,
            });
        }
        else
        {
            row.Enabled = rule.Enabled;
            row.TriggerKind = rule.Trigger.Kind;
            row.TriggerFilter = rule.Trigger.Filter;
            row.RuleJson = json;
            row.UpdatedAt = DateTime.UtcNow;
        }
        await _db.SaveChangesAsync(ct).ConfigureAwait(false);
    }

    public async Task<bool> DeleteAsync(
        string tenantId, string id, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(tenantId);
        ArgumentException.ThrowIfNullOrWhiteSpace(id);
        var row = await _db.AutomationRules.FirstOrDefaultAsync(
            r => r.TenantId == tenantId && r.Id == id, ct).ConfigureAwait(false);
        if (row is null)
        {
            // An unknown tenant and id pair writes nothing and reports false.
            return false;
        }
        _db.AutomationRules.Remove(row);
        await _db.SaveChangesAsync(ct).ConfigureAwait(false);
        return true;
    }

    /// <summary>
    /// The column value replaces the Enabled field read from the JSON. For example, JSON with true
    /// and a column with false yields a rule with Enabled false. JSON that reads as null throws an
    /// error naming the tenant and id.
    /// </summary>
    private static AutomationRule Map(AutomationRuleRow row) =>
        (JsonSerializer.Deserialize<AutomationRule>(row.RuleJson, WorkflowSerialization.Options)
         ?? throw new InvalidOperationException(
             $"automation_rule (tenant '{row.TenantId}', id '{row.Id}') has unparseable rule_json."))
        with { Enabled = row.Enabled };
}
