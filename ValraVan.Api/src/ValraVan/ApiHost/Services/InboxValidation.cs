using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using ValraVan.Application.Inbox;
using ValraVan.Entities.Abstractions;
using ValraVan.Plugin.Abstractions.Inbox;
using ValraVan.Plugin.Abstractions.Validation;
using ValraVan.Storage.EfCore;
using ValraVan.Validation.Application;
using ValraVan.Workflow.Abstractions.Execution;

namespace ValraVan.Api.Services;

/// <summary>
/// Validation targets of the GitHub cards (inbox thread heads from <c>github</c>) under one
/// lifecycle adapter: the GitHub inbox fields the field catalog lists, plus the row's title,
/// status and priority, read from the stored row and its content JSON.
/// </summary>
public sealed class GitHubInboxValidationTargetContributor(
    string lifecycleAdapterKey, IDbContextFactory<ValraVanDbContext> db, IInboxFieldCatalog fields) : IValidationTargetContributor
{
    private const string Source = "github";
    private static readonly string[] RowFields = ["title", "status", "priority"];

    public string PluginKey => Source;

    public string LifecycleAdapterKey => lifecycleAdapterKey;

    public Task<ValidationContextSchema> GetContextSchemaAsync(string tenantId, CancellationToken ct = default)
    {
        // Every variable is declared as Text. Catalog paths are added with TryAdd, so a catalog
        // field named "title", "status" or "priority" never replaces the row field.
        var variables = RowFields.ToDictionary(f => f, _ => ValidationContextType.Text, StringComparer.Ordinal);
        foreach (var field in GitHubFields()) variables.TryAdd(field.Path, ValidationContextType.Text);
        return Task.FromResult(new ValidationContextSchema(variables));
    }

    public Task<IReadOnlyList<ValidationTarget>> GetTargetsAsync(string tenantId, CancellationToken ct = default)
        => Task.FromResult<IReadOnlyList<ValidationTarget>>(
            RowFields.Select(f => new ValidationTarget(ValidationTargetKind.Field, f))
                .Concat(GitHubFields().Select(f => new ValidationTarget(ValidationTargetKind.Field, f.Path, f.Field.Label)))
                .DistinctBy(t => t.Code)
                .ToList());

    public async Task<IReadOnlyDictionary<string, object>> BuildContextAsync(string tenantId, Guid entityId, CancellationToken ct = default)
    {
        await using var context = await db.CreateDbContextAsync(ct).ConfigureAwait(false);
        var row = await context.InboxItems.AsNoTracking()
            .FirstOrDefaultAsync(i => i.Id == entityId && i.TenantId == tenantId, ct).ConfigureAwait(false);
        var values = new Dictionary<string, object>(StringComparer.Ordinal);
        // An unknown id, or a row of another tenant, gives an empty context.
        if (row is null) return values;

        values["title"] = row.Title;
        values["status"] = row.Status;
        values["priority"] = row.Priority;
        // Missing or unparsable content JSON gives null, and the catalog fields are then left out.
        // "using" on null is allowed.
        using var content = TryParse(row.ContentJson);
        foreach (var field in GitHubFields())
        {
            // The value is read at AggregatePath when set, else at Path, but it is always stored
            // under Path. Absent or non-scalar values are skipped.
            if (content is not null && Read(content.RootElement, field.Field.AggregatePath ?? field.Path) is { } value)
                values[field.Path] = value;
        }

        return values;
    }

    public async Task<IReadOnlyList<Guid>> EnumerateEntityIdsAsync(string tenantId, int limit, CancellationToken ct = default)
    {
        await using var context = await db.CreateDbContextAsync(ct).ConfigureAwait(false);
        // Only GitHub thread heads, most recently updated first. A negative limit is treated as
        // zero.
        return await context.InboxItems.AsNoTracking()
            .Where(i => i.TenantId == tenantId && i.Source == Source && i.ParentItemId == null)
            .OrderByDescending(i => i.UpdatedAt)
            .Select(i => i.Id)
            .Take(Math.Max(0, limit))
            .ToListAsync(ct).ConfigureAwait(false);
    }

    private IEnumerable<InboxCatalogField> GitHubFields()
        => fields.All.Where(f => string.Equals(f.Source, Source, StringComparison.OrdinalIgnoreCase));

    private static JsonDocument? TryParse(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        try { return JsonDocument.Parse(json); }
        catch (JsonException) { return null; }
    }

    /// <summary>The scalar at a dotted path, as text, number or boolean; null when absent.</summary>
    private static object? Read(JsonElement root, string path)
    {
        var node = root;
        // "issue.state" reads root["issue"]["state"]. Property names are case-sensitive and arrays
        // are never stepped into.
        foreach (var segment in path.Split('.'))
        {
            if (node.ValueKind != JsonValueKind.Object || !node.TryGetProperty(segment, out node)) return null;
        }

        // Numbers always come back as double and booleans as bool. Objects, arrays and null give
        // null.
        return node.ValueKind switch
        {
            JsonValueKind.String => node.GetString(),
            JsonValueKind.Number => node.GetDouble(),
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            _ => null,
        };
    }
}

/// <summary>
/// Blocks a lifecycle transition while a blocking validation rule of the entity's contributor is
/// violated: the tenant's active rules of the contributor's plugin that apply at the gate are
/// evaluated against the entity's context, and each violation's message is returned.
/// </summary>
public sealed class ValidationLifecycleGate(
    IEnumerable<IValidationTargetContributor> contributors, IValidationRuleStore rules, ValidationRuleEvaluator evaluator) : ILifecycleValidationGate
{
    public async Task<IReadOnlyList<string>> BlockingViolationsAsync(
        EntityRef entity, string transitionName, string toStateId, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(entity);
        // The first contributor whose adapter key equals the entity's, compared ordinally, is
        // used.
        var contributor = contributors.FirstOrDefault(c => string.Equals(c.LifecycleAdapterKey, entity.AdapterKey, StringComparison.Ordinal));
        // Without a contributor, or with an entity id that is not a Guid, nothing blocks.
        if (contributor is null || !Guid.TryParse(entity.EntityId, out var entityId)) return [];

        var active = (await rules.GetActiveAsync(entity.TenantId, contributor.PluginKey, ct).ConfigureAwait(false))
            .Where(v => !v.Retired && v.Rule.Severity == ValidationSeverity.Block
                        && (v.Rule.Enforcement.Count == 0 || v.Rule.Enforcement.Contains(ValidationEnforcementPoint.Gate)))
            .Select(v => v.Rule)
            .ToList();
        // Without applicable rules the entity's context is never built.
        if (active.Count == 0) return [];

        var values = await contributor.BuildContextAsync(entity.TenantId, entityId, ct).ConfigureAwait(false);
        var context = values.ToDictionary(kv => kv.Key, kv => (object?)kv.Value, StringComparer.Ordinal);
        // Set after the entity values, so "transition" and "toState" override any entity field of
        // the same name.
        context["transition"] = transitionName;
        context["toState"] = toStateId;

        return evaluator.Evaluate(active, context)
            .Where(o => o.Violated)
            .Select(o => o.Rule.Message.TryGetValue("en", out var message) && !string.IsNullOrWhiteSpace(message)
                ? message
                : $"{o.Rule.Code}: {o.Detail}")
            .ToList();
    }
}
