/*
 * Declares the four lifecycle states a workflow instance can report.
 */
namespace ValraVan.Workflow.Abstractions;

/// <summary>Instance lifecycle status.</summary>
public enum WorkflowStatus
{
    Running,
    Suspended,
    Completed,
    /// <summary>
    /// Also the terminal state a Fail effect sets, without compensating.
    /// </summary>
    Failed
}
