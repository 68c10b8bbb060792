namespace ValraVan.Saga;

/// <summary>
/// Immutable audit snapshot of a single ledger step transition.
/// </summary>
/// <param name="Event">The type of event that occurred.</param>
/// <param name="StepId">Identifier of the step that triggered the event.</param>
/// <param name="ErrorCode">
/// Stable machine-readable failure code; populated only for
/// <see cref="LedgerAuditEvent.Failed"/> and rollback events. Enables
/// alerting and metrics aggregation without regex on exception messages.
/// </param>
/// <param name="ErrorMessage">
/// Human-readable failure description; populated only for
/// <see cref="LedgerAuditEvent.Failed"/> and rollback events.
/// </param>
public readonly record struct LedgerAuditRecord(
    LedgerAuditEvent Event,
    string           StepId,
    string?          ErrorCode    = null,
    string?          ErrorMessage = null)
{
    /// <summary>True when this event was emitted during rollback execution.</summary>
    public bool IsRollback => Event is
        LedgerAuditEvent.Compensated or
        LedgerAuditEvent.CompensationFailed;
}
