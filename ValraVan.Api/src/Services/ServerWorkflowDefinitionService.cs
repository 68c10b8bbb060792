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
    /// published (<see cref="WorkflowDefinitionVisibility.ListVisibleAsync"/>).
    /// </summary>
    public async Task<IReadOnlyList<UiWorkflowDefinitionRow>> ListAsync(CancellationToken ct = default)
    {
        var tenantId = _identity.TenantId;
        if (string.IsNullOrEmpty(tenantId)) return [];
        var visible = await _store.ListVisibleAsync(tenantId, ct).ConfigureAwait(false);
        return visible.Select(v => new UiWorkflowDefinitionRow(
                v.Version.Definition.Key, v.Version.Version, v.Version.Definition.Nodes.Count,
                v.Version.Definition.Transitions.Count, v.Version.Definition.Nodes.Count(n => n.IsGateway),
                v.IsPlatform, v.ShadowedByTenantVersion))
            .OrderBy(r => r.Key, StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>The tenant's version of the key, else the platform's; null when neither has one.</summary>
    public async Task<UiWorkflowDefinitionDetail?> GetAsync(string key, CancellationToken ct = default)
    {
        var tenantId = _identity.TenantId;
        if (string.IsNullOrEmpty(tenantId)) return null;
        var shown = await _store.GetVisibleAsync(tenantId, key, ct).ConfigureAwait(false);
        if (shown is null) return null;

        var def = shown.Version.Definition;
        return new UiWorkflowDefinitionDetail(
            def.Key,
            shown.Version.Version,
            def.Nodes.Select(n => new UiWorkflowNodeRow(
                n.Id, n.Kind.ToString(), n.MapsToStatus ?? "", n.Terminal, n.Gateway?.Type.ToString() ?? "")).ToList(),
            def.Transitions.Select(t => new UiWorkflowTransitionRow(
                t.Id, t.Name, t.FromNodeId, t.ToNodeId, !string.IsNullOrWhiteSpace(t.Guard), t.Effects.Count)).ToList(),
            JsonSerializer.Serialize(def, WorkflowSerialization.Options),
            def.InitialNodeId,
            shown.IsPlatform,
            shown.ShadowedByTenantVersion);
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

        // No vocabulary lints against an empty one, so only a definition mapping no status passes.
        var result = await _authoring.PublishAsync(tenantId, def, statusVocabulary ?? [], ct).ConfigureAwait(false);
        return new UiWorkflowPublishResult(result.Published, result.Version,
            result.Findings.Select(f => $"{f.Severity}:{f.Code}:{f.Message}").ToList(), null);
    }
}
