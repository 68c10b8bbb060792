using ValraVan.Workflow.Abstractions;
using ValraVan.Storage.Abstractions;

namespace ValraVan.Workflow.Application;

/// <summary>
/// Default <see cref="IWorkflowStarter"/>: resolve the latest definition version in the
/// scope, short-circuit on a replayed workflow id, persist a <see cref="WorkflowInstance.Start"/>
/// with the Version-CAS save, and — when the request names an initial advance and an engine is
/// wired — dispatch it.
/// </summary>
public sealed class WorkflowStarter : IWorkflowStarter
{
    private readonly IWorkflowDefinitionStore _store;
    private readonly IWorkflowInstanceRepository _cases;
    private readonly WorkflowEngine? _engine;

    public WorkflowStarter(
        IWorkflowDefinitionStore store,
        IWorkflowInstanceRepository cases,
        WorkflowEngine? engine = null)
    {
        _store = store;
        _cases = cases;
        _engine = engine;
    }

    public async Task<WorkflowStartResult> StartCaseAsync(
        WorkflowStartRequest request, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentException.ThrowIfNullOrWhiteSpace(request.TenantId);
        ArgumentException.ThrowIfNullOrWhiteSpace(request.DefinitionKey);
        ArgumentNullException.ThrowIfNull(request.Participants);
        ArgumentNullException.ThrowIfNull(request.StartInput);

        // A blank or whitespace DefinitionScope falls back to the tenant, and the chosen scope is
        // stored on the instance.
        var scope = string.IsNullOrWhiteSpace(request.DefinitionScope) ? request.TenantId : request.DefinitionScope!;
        var published = await _store.GetLatestAsync(scope, request.DefinitionKey, ct).ConfigureAwait(false)
            ?? throw new InvalidOperationException($"No active process definition '{request.DefinitionKey}' for scope '{scope}'.");

        // The store only returns the latest version, so a pinned version that differs fails here
        // instead of silently running a newer definition.
        if (request.Version is { } pinned && pinned != published.Version)
            throw new InvalidOperationException(
                $"Definition '{request.DefinitionKey}' pinned to v{pinned} but the store's latest is v{published.Version} " +
                $"(the process-definition store exposes latest-only; a by-version read does not exist).");

        var def = published.Definition;
        var initialNode = request.InitialNode ?? def.InitialNodeId;
        // Ordinal match: an override such as "Review" will not match a node "review".
        if (def.Nodes.All(n => !string.Equals(n.Id, initialNode, StringComparison.Ordinal)))
            throw new InvalidOperationException($"Initial node '{initialNode}' is not a node of '{def.Key}'.");

        // A generated id has the form case:{tenant}:{key}:{32 hex digits}; a caller-supplied id is
        // used as given so retries land on the same case.
        var workflowId = string.IsNullOrWhiteSpace(request.WorkflowId)
            ? string.Create(System.Globalization.CultureInfo.InvariantCulture,
                $"case:{request.TenantId}:{def.Key}:{Guid.NewGuid():N}")
            : request.WorkflowId;

        // Replayed id: return the existing instance unchanged — no saga start, no fan-out.
        var existing = await _cases.LoadAsync(workflowId, ct).ConfigureAwait(false);
        if (existing is not null)
        {
            // The replay flag is true and the stored DefinitionVersion is returned, which may be
            // older than the current latest.
            return new WorkflowStartResult(workflowId, existing.DefinitionVersion, true, null);
        }

        var inst = WorkflowInstance.Start(
            workflowId, def.Key, published.Version, request.Participants, initialNode,
            request.StartInput, scope);

        // Version-CAS (None for a fresh v0 instance); a concurrent starter that won the id
        // surfaces as the store's ConcurrencyException.
        try
        {
            await _cases.SaveAsync(inst, ct).ConfigureAwait(false);
        }
        catch (ConcurrencyException)
        {
            // Lost the race for this id: re-read and return the winner unchanged.
            var raced = await _cases.LoadAsync(workflowId, ct).ConfigureAwait(false);
            // A conflict with nothing to re-read is not a lost start race, so the original
            // exception is rethrown.
            if (raced is null)
                throw;
            return new WorkflowStartResult(workflowId, raced.DefinitionVersion, true, null);
        }

        // Without an engine the initial advance is skipped without error; the case is saved but
        // stays on its initial node.
        if (request.InitialAdvance is null || _engine is null)
            return new WorkflowStartResult(workflowId, published.Version, false, null);

        // "__initial__" resolves to the single transition leaving the case's start node,
        // including an overridden InitialNode; Single throws when there are zero or several.
        var transitionId = string.Equals(request.InitialAdvance.TransitionId, "__initial__", StringComparison.Ordinal)
            ? def.Transitions.Single(t => string.Equals(t.FromNodeId, initialNode, StringComparison.Ordinal)).Id
            : request.InitialAdvance.TransitionId;

        var advance = await _engine.AdvanceAsync(
            workflowId,
            def,
            transitionId,
            request.InitialAdvance.Entity,
            request.InitialAdvance.Actor,
            request.InitialAdvance.Scope,
            request.InitialAdvance.GuardContext,
            ct: ct).ConfigureAwait(false);

        return new WorkflowStartResult(workflowId, published.Version, false, advance);
    }
}
