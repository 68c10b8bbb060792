using ValraVan.Application.Heartbeat.Models;

namespace ValraVan.Application.Heartbeat;

/// <summary>
/// Executes domain-specific triage actions (restart plugins, adjust pool
/// capacity, purge buffers).
/// </summary>
public interface ITriageActionExecutor
{
    /// <summary>
    /// This runs the action chosen by the triage decision for that event.
    /// </summary>
    Task ExecuteAsync(SystemEvent evt, TriageDecision decision, CancellationToken ct = default);
}
