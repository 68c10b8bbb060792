namespace Dispatch.IO.Saga;

/// <summary>Overall status of a saga run derived from its step ledger.</summary>
public enum SagaRunStatus
{
    /// <summary>Every step finished without a failure that stops the run.</summary>
    Completed = 0,
    /// <summary>A step waits for an external signal.</summary>
    Suspended,
    /// <summary>A step failed (or the run was cancelled) and the completed steps were undone.</summary>
    Failed,
    /// <summary>A step failed and at least one compensation failed too.</summary>
    CompensationPartial,
}
