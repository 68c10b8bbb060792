/*
 * Starts a child workflow case by turning a subprocess request into a case-start request and
 * passing it to the injected starter, which returns the case's workflow id.
 */
using ValraVan.Entities.Abstractions;
using ValraVan.Workflow.Abstractions.Execution;

namespace ValraVan.Workflow.Application;

/// <summary>
/// Default <see cref="ISubprocessStarter"/>: carry the parent's scope and entity through to
/// <see cref="IWorkflowStarter.StartCaseAsync"/>, using the child case id as the workflow id.
/// </summary>
public sealed class WorkflowSubprocessStarter : ISubprocessStarter
{
    private readonly IWorkflowStarter _starter;

    public WorkflowSubprocessStarter(IWorkflowStarter starter)
    {
        _starter = starter;
    }

    public async Task<string> StartAsync(SubprocessRequest request, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(request);

        // Participants is never null, since StartCaseAsync rejects a null map. An entity of type
        // "Order" with id "42" becomes subject "Order:42".
        var participants = request.Entity is { } entity
            ? new Dictionary<string, string>(StringComparer.Ordinal) { ["subject"] = entity.EntityType + ":" + entity.EntityId }
            : new Dictionary<string, string>(StringComparer.Ordinal);

        // Reusing the child case id as the workflow id means a repeated request returns the
        // existing case instead of starting another one.
        var start = new WorkflowStartRequest(
            request.Scope.TenantId,
            request.DefinitionKey,
            Version: null,
            Participants: participants,
            StartInput: request.StartInput,
            InitialNode: null,
            WorkflowId: request.ChildCaseId,
            InitialAdvance: null,
            DefinitionScope: request.DefinitionScope);

        var result = await _starter.StartCaseAsync(start, ct).ConfigureAwait(false);
        // This equals ChildCaseId unless that is blank, in which case the starter generates an id.
        return result.WorkflowId;
    }
}
