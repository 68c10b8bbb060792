namespace ValraVan.Workflow.Application;

/// <summary>
/// Normalises a saga-ledger step error code to the stable effect-failure code the workflow
/// consumer understands, so the consumer reads a stable contract rather than a ledger detail.
/// </summary>
public static class WorkflowEffectErrorCodes
{
    /// <summary>
    /// Maps a ledger code to its stable workflow code. A ledger code with no recognised
    /// mapping passes through unchanged.
    /// </summary>
    public static string? FromLedger(string? code) => code switch
    {
        "saga.step.action_orphaned"                => "ACTION_ORPHANED",
        "saga.step.adapter_unknown"                => "ADAPTER_UNKNOWN",
        "saga.step.setfield_no_field"              => "SETFIELD_NO_FIELD",
        "saga.step.webhook_no_url"                 => "WEBHOOK_NO_URL",
        "saga.step.webhook_failed"                 => "WEBHOOK_FAILED",
        "saga.step.webhook_unavailable"            => "WEBHOOK_UNAVAILABLE",
        "saga.step.suspend_no_correlation"         => "SUSPEND_NO_CORRELATION",
        "saga.step.compensation_not_dispatchable"  => "COMPENSATION_NOT_DISPATCHABLE",
        "saga.step.operation_failed"               => "EFFECT_FAILED",
        "saga.step.faulted"                        => "EFFECT_FAILED",
        _                                          => code,
    };
}
