namespace ValraVan.UI.Abstractions.Models;

/// <summary>
/// Saga lifecycle; the Compensating states follow a failure while earlier steps are undone.
/// </summary>
public enum UiSagaStatus
{
    Created = 0,
    Running = 1,
    Completed = 2,
    Failed = 3,
    Cancelled = 4,
    Compensating = 5,
    Compensated = 6,
    CompensationFailed = 7,
    Pausing = 8,

    /// <summary>Other names: Pending for Created, RolledBack for Compensated, RollbackFailed for CompensationFailed.</summary>
    Pending = Created,
    RolledBack = Compensated,
    RollbackFailed = CompensationFailed
}
