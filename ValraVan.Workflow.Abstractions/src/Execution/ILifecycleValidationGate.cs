using ValraVan.Entities.Abstractions;

namespace ValraVan.Workflow.Abstractions.Execution;

/// <summary>
/// Validation gate contract enforced before lifecycle state changes.
/// Returns one violation message per blocking validation rule.
/// </summary>
public interface ILifecycleValidationGate
{
    /// <summary>
    /// An empty list means the transition may proceed; each entry is one blocking rule's message.
    /// </summary>
    Task<IReadOnlyList<string>> BlockingViolationsAsync(
        EntityRef entity,
        string transitionName,
        string toStateId,
        CancellationToken ct = default);
}
