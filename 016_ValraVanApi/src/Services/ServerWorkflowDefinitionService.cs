using System.Text.Json;
using ValraVan.UI.Abstractions;
using ValraVan.UI.Abstractions.Services;
using ValraVan.Workflow.Abstractions;
using ValraVan.Workflow.Application;

namespace ValraVan.Api.Services;

/// <summary>
/// Server-side <see cref="IUiWorkflowDefinitionService"/>: the viewer's tenant tier over the
/// product's platform tier, with publish and retire through
/// <see cref="WorkflowDefinitionAuthoringService"/>.
/// </summary>
public sealed class ServerWorkflowDefinitionService : IUiWorkflowDefinitionService
{
    private readonly IWorkflowDefinitionStore _store;
    private readonly WorkflowDefinitionAuthoringService _authoring;
    private readonly IIdentityContext _identity;

    public ServerWorkflowDefinitionService(
        IWorkflowDefinitionStore store,
        WorkflowDefinitionAuthoringService authoring,
        IIdentityContext identity)
    {
        _store = store;
        _authoring = authoring;
        _identity = identity;
    }

    /// <summary>
    /// The tenant's active definitions, then the platform's whose key the tenant has not
    /// published; a tenant row overriding a platform key is marked as shadowing it.
    /// </summary>
    public async Task<IReadOnlyList<UiWorkflowDefinitionRow>> ListAsync(CancellationToken ct = default)
    {
        var tenantId = _identity.TenantId;
        if (string.IsNullOrEmpty(tenantId)) return [];
        var tenant = await _store.GetActiveAsync(tenantId, ct).ConfigureAwait(false);
        var platform = await _store.GetActiveAsync(WorkflowScope.Platform, ct).ConfigureAwait(false);
        var platformKeys = platform.Select(p => p.Definition.Key).ToHashSet(StringComparer.Ordinal);
        var tenantKeys = tenant.Select(t => t.Definition.Key).ToHashSet(StringComparer.Ordinal);

        return tenant.Select(t => Row(t, isPlatform: false, shadowed: platformKeys.Contains(t.Definition.Key)))
            .Concat(platform.Where(p => !tenantKeys.Contains(p.Definition.Key)).Select(p => Row(p, isPlatform: true, shadowed: false)))
            .OrderBy(r => r.Key, StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>The tenant's live version of the key, else the platform's; null when neither has one.</summary>
    public async Task<UiWorkflowDefinitionDetail?> GetAsync(string key, CancellationToken ct = default)
    {
        var tenantId = _identity.TenantId;
        if (string.IsNullOrEmpty(tenantId) || string.IsNullOrWhiteSpace(key)) return null;
        var own = Live(await _store.GetLatestAsync(tenantId, key, ct).ConfigureAwait(false));
        var platform = Live(await _store.GetLatestAsync(WorkflowScope.Platform, key, ct).ConfigureAwait(false));
        var shown = own ?? platform;
        if (shown is null) return null;

        var def = shown.Definition;
        return new UiWorkflowDefinitionDetail(
            def.Key,
            shown.Version,
            def.Nodes.Select(n => new UiWorkflowNodeRow(
                n.Id, n.Kind.ToString(), n.MapsToStatus ?? "", n.Terminal, n.Gateway?.Type.ToString() ?? "")).ToList(),
            def.Transitions.Select(t => new UiWorkflowTransitionRow(
                t.Id, t.Name, t.FromNodeId, t.ToNodeId, !string.IsNullOrWhiteSpace(t.Guard), t.Effects.Count)).ToList(),
            JsonSerializer.Serialize(def, WorkflowSerialization.Options),
            def.InitialNodeId,
            IsPlatform: own is null,
            ShadowedByTenantVersion: own is not null && platform is not null);
    }

    /// <inheritdoc />
    public async Task<UiWorkflowRetireResult> RetireAsync(string key, CancellationToken ct = default)
    {
        var tenantId = _identity.TenantId;
        if (string.IsNullOrEmpty(tenantId)) return new UiWorkflowRetireResult(false, 0, "Not authenticated.");
        if (string.IsNullOrWhiteSpace(key)) return new UiWorkflowRetireResult(false, 0, "A definition key is required.");
        var result = await _authoring.RetireAsync(tenantId, key, ct).ConfigureAwait(false);
        return new UiWorkflowRetireResult(result.Published, result.Version,
            result.Published ? null : string.Join("; ", result.Findings.Select(f => f.Message)));
    }

    /// <summary>
    /// A body that is not a definition comes back as an error; lint findings come back as
    /// "Severity:Code:Message" lines, with Published false when one of them is an error.
    /// </summary>
    public async Task<UiWorkflowPublishResult> PublishAsync(
        string definitionJson,
        IReadOnlyList<string>? statusVocabulary = null,
        CancellationToken ct = default)
    {
        var tenantId = _identity.TenantId;
        if (string.IsNullOrEmpty(tenantId)) return new UiWorkflowPublishResult(false, 0, [], "Not authenticated.");
        if (string.IsNullOrWhiteSpace(definitionJson)) return new UiWorkflowPublishResult(false, 0, [], "Definition JSON is required.");

        WorkflowDefinition? def;
        try { def = JsonSerializer.Deserialize<WorkflowDefinition>(definitionJson, WorkflowSerialization.Options); }
        catch (Exception ex) when (ex is JsonException or NotSupportedException or ArgumentException)
        {
            return new UiWorkflowPublishResult(false, 0, [], "Invalid definition: " + ex.Message);
        }
        if (def is null) return new UiWorkflowPublishResult(false, 0, [], "Definition JSON did not parse.");

        var result = await _authoring.PublishAsync(tenantId, def, statusVocabulary, ct).ConfigureAwait(false);
        return new UiWorkflowPublishResult(result.Published, result.Version,
            result.Findings.Select(f => $"{f.Severity}:{f.Code}:{f.Message}").ToList(), null);
    }

    private static WorkflowDefinitionVersion? Live(WorkflowDefinitionVersion? v) => v is { Retired: false } ? v : null;

    private static UiWorkflowDefinitionRow Row(WorkflowDefinitionVersion v, bool isPlatform, bool shadowed) => new(
        v.Definition.Key, v.Version, v.Definition.Nodes.Count, v.Definition.Transitions.Count,
        v.Definition.Nodes.Count(n => n.IsGateway), isPlatform, shadowed);
}
