namespace ValraVan.Saga;

/// <summary>
/// The stable failure codes durable authored sagas report. Values are preserved; new
/// codes append and never change existing ones.
/// </summary>
public static class SagaStepErrorCodes
{
    /// <summary>The saga step value was not a readable step payload (DOC-0012 §7.6).</summary>
    public const string UnreadablePayload = "saga.step.unreadable_payload";

    /// <summary>A dispatched plugin operation reported failure.</summary>
    public const string OperationFailed = "saga.step.operation_failed";

    /// <summary>A set-field header declared a model column the incident model lacks.</summary>
    public const string SetFieldNoField = "saga.step.setfield_no_field";

    /// <summary>A set-field step could not name the aggregate entity it writes.</summary>
    public const string NoEntity = "saga.step.no_entity";

    /// <summary>A set-field step named an unregistered write adapter.</summary>
    public const string AdapterUnknown = "saga.step.adapter_unknown";

    /// <summary>A webhook step carried no usable target URL.</summary>
    public const string WebhookNoUrl = "saga.step.webhook_no_url";

    /// <summary>The effects broker had no surface wired for webhook effects.</summary>
    public const string WebhookUnavailable = "saga.step.webhook_unavailable";

    /// <summary>A webhook effect dispatch failed at the transport.</summary>
    public const string WebhookFailed = "saga.step.webhook_failed";

    /// <summary>A suspend-until-signal step had no effect id to address a signal.</summary>
    public const string SuspendNoCorrelation = "saga.step.suspend_no_correlation";

    /// <summary>A compensation intent could not be dispatched.</summary>
    public const string CompensationNotDispatchable = "saga.step.compensation_not_dispatchable";

    /// <summary>A declared action does not resolve in the action catalog.</summary>
    public const string ActionOrphaned = "saga.step.action_orphaned";

    /// <summary>The sub-process host was not wired for this runtime.</summary>
    public const string SubprocessUnavailable = "saga.step.subprocess_unavailable";

    /// <summary>The Call Subprocess declaration named no generated definition key.</summary>
    public const string SubprocessNoDefinition = "saga.step.subprocess_no_definition";

    /// <summary>An author-declared failure was reached — a deliberate saga failure.</summary>
    public const string AuthoredFailure = "saga.step.authored_failure";
}
