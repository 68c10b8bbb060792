namespace ValraVan.Workflow.Application;

/// <summary>Starts a workflow case from a published definition.</summary>
public interface IWorkflowStarter
{
    /// <summary>Starts the case, or returns the existing one when its workflow id was already started.</summary>
    Task<WorkflowStartResult> StartCaseAsync(WorkflowStartRequest request, CancellationToken ct = default);
}
