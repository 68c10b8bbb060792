namespace ValraVan.Workflow.Abstractions;

/// <summary>Journal-snapshot persistence for some <see cref="WorkflowInstance"/>s
/// (one per machine/host): memory, system and EG-KV.
/// <para><c>SaveAsync</c> persists the snapshot at the caller's cadence (per-step
/// or every N transitions); <c>LoadAsync</c> returns the stored snapshot or null
/// when absent. Crash recovery restores the snapshot and then replays
/// <see cref="WorkflowInstance.Pending"/> — snapshot + effect-journal replay is
/// what makes effects exactly-once.</para>
/// <para>Reachability is NOT unified here: the DTO carries no service
/// coordinates. Scaled (asq) and cross-node durable (SQL) jobs keep their
/// reachability — plus the persisted snapshot — in the coordination/scheduling
/// models (architecture §8).</para></summary>
public interface IWorkflowInstanceRepository
{
    /// <summary>
    /// Persists the snapshot at the caller's cadence; recovery replays Pending on top of it, so
    /// saving less often does not lose effects.
    /// </summary>
    Task SaveAsync(WorkflowInstance @case, CancellationToken ct = default);
    /// <summary>
    /// Returns null when no snapshot is stored for the case id.
    /// </summary>
    Task<WorkflowInstance> LoadAsync(string caseId, CancellationToken ct = default);
}
