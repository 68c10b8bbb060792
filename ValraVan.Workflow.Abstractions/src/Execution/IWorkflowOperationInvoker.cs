using System.Text.Json;

namespace ValraVan.Workflow.Abstractions.Execution;

/// <summary>
/// Runtime invocation boundary for workflow operation calls declared in
/// <see cref="WorkflowOperation"/> model steps.
/// </summary>
public interface IWorkflowOperationInvoker
{
    /// <summary>
    /// The correlation id ties this call to its workflow execution.
    /// </summary>
    Task<WorkflowOperationResult> InvokeAsync(
        string pluginKey,
        string operationName,
        JsonDocument parameters,
        WorkflowOperationScope scope,
        string correlationId,
        CancellationToken ct);
}
