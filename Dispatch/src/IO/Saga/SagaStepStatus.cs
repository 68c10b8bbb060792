namespace Dispatch.IO.Saga;

/// <summary>Lifecycle status of one step in a saga's step ledger.</summary>
public enum SagaStepStatus
{
    /// <summary>Not yet invoked.</summary>
    Pending = 0,
    /// <summary>Written ahead of its invocation; no outcome recorded yet.</summary>
    Running,
    /// <summary>Waiting for an external signal.</summary>
    Suspended,
    /// <summary>The action succeeded.</summary>
    Completed,
    /// <summary>The action failed.</summary>
    Failed,
    /// <summary>The step was undone by its compensation.</summary>
    Compensated,
    /// <summary>The compensation failed.</summary>
    CompensationFailed,
    /// <summary>An interrupted run left its outcome unknown.</summary>
    InDoubt,
    /// <summary>No action was registered for its reference.</summary>
    Orphaned,
    /// <summary>Passed over without invocation.</summary>
    Skipped,
    /// <summary>Another name for <see cref="Completed"/>.</summary>
    Succeeded = Completed,
}
