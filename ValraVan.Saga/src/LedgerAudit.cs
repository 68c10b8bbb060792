using Dispatch.IO.Saga;

namespace ValraVan.Saga;

/// <summary>
/// Projects a run's step ledger into audit records. Kept pure and deterministic: the ledger is the
/// sole source.
/// </summary>
/// <remarks>
/// <list type="bullet">
/// <item>in execution order, every step that ran gets an <c>Attempted</c> record, followed by
/// <c>Applied</c> or <c>Failed</c> once it has an outcome;</item>
/// <item>compensations follow in reverse order: <c>Compensated</c> per compensated step,
/// <c>CompensationFailed</c> per failed compensation.</item>
/// </list>
/// <para>
/// Pending steps got no dispatch decision — no audit.
/// </para>
/// </remarks>
public static class LedgerAudit
{
    /// <summary>Project a recorded ledger (execution order, possibly with compensation outcomes).</summary>
    /// <param name="ledger">The run's step ledger.</param>
    /// <param name="alreadyRecorded">Optional: step ids whose audit was already recorded; their
    /// execution-order records are excluded here.</param>
    public static IReadOnlyList<LedgerAuditRecord> Project(
        IReadOnlyList<SagaStepEntry> ledger,
        IReadOnlySet<string>? alreadyRecorded = null)
    {
        ArgumentNullException.ThrowIfNull(ledger);

        // Sized for the common case of two execution records per step; compensation records can
        // grow it past that.
        var records = new List<LedgerAuditRecord>(ledger.Count * 2);

        // Execution order.
        foreach (SagaStepEntry step in ledger)
        {
            // Already recorded steps are skipped only in the execution-order pass; their
            // compensation records below are still produced.
            if (alreadyRecorded is not null && alreadyRecorded.Contains(step.StepId))
            {
                continue;
            }

            if (!Ran(step.Status))
            {
                continue; // Pending: no dispatch decision, nothing to audit.
            }

            records.Add(new LedgerAuditRecord(LedgerAuditEvent.Attempted, step.StepId, null, null));

            // A running or suspended step has an Attempted record but no outcome yet, so a later
            // projection with this step in alreadyRecorded would never emit its outcome.
            if (step.Status is SagaStepStatus.Running or SagaStepStatus.Suspended)
            {
                continue; // Still running or waiting: no outcome decision yet.
            }

            // Compensated and CompensationFailed steps count as Applied here because they had
            // succeeded before being compensated; Skipped is also recorded as Applied.
            records.Add(Applied(step.Status)
                ? new LedgerAuditRecord(LedgerAuditEvent.Applied, step.StepId, null, null)
                : new LedgerAuditRecord(LedgerAuditEvent.Failed, step.StepId, step.ErrorCode, step.ErrorMessage));
        }

        // Compensations in REVERSE order — the order they were applied.
        for (int i = ledger.Count - 1; i >= 0; i--)
        {
            SagaStepEntry step = ledger[i];
            if (step.Status == SagaStepStatus.Compensated)
            {
                records.Add(new LedgerAuditRecord(LedgerAuditEvent.Compensated, step.StepId, null, null));
            }
            else if (step.Status == SagaStepStatus.CompensationFailed)
            {
                records.Add(new LedgerAuditRecord(
                    LedgerAuditEvent.CompensationFailed,
                    step.StepId,
                    step.CompensationErrorCode,
                    step.CompensationErrorMessage));
            }
        }

        return records;
    }

    private static bool Ran(SagaStepStatus status) =>
        status is not SagaStepStatus.Pending;

    private static bool Applied(SagaStepStatus status) =>
        status is SagaStepStatus.Succeeded or SagaStepStatus.Skipped or SagaStepStatus.Compensated or SagaStepStatus.CompensationFailed;
}
