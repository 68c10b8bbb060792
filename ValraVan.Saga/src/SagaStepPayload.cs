using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace ValraVan.Saga;

/// <summary>
/// The closed set of work a saga step can perform. The set is kept explicit rather than
/// open to arbitrary user code, so an authored case can only do what the runtime
/// already knows how to replay and audit.
/// </summary>
public enum SagaStepKind
{
    /// <summary>
    /// A synchronous plugin operation, dispatched through the engine — the one path on
    /// which the declared effects and the platform event stream get emitted.
    /// </summary>
    PluginOp,

    /// <summary>
    /// A direct write of one field on the current incident record, through the entity
    /// contract and the table hub's bulk update path.
    /// </summary>
    SetField,

    /// <summary>
    /// An authored notification to an external HTTP endpoint.
    /// </summary>
    Webhook,

    /// <summary>
    /// The step a status-transition effect compiles to.
    /// </summary>
    StatusProjection,

    /// <summary>
    /// A call into a declared sub-process, compiled from a subprocess-call effect.
    /// </summary>
    Subprocess,
}

/// <summary>
/// One declared Saga step: a closed <see cref="Kind"/> plus exactly the fields that
/// kind reads, left null elsewhere. Text, not a JSON subdocument (DOC-0012 §5.2): the
/// kind-appropriate fields are part of the frozen interface a deployment depends on, so
/// the shape is held to exact field names rather than a tolerant schema.
/// </summary>
/// <remarks>
/// There is deliberately no arbitrary-code variant. Every field is data the built-in
/// steps already interpret, which is what keeps an authored case inside the platform's
/// versioning, audit, and saga-ledger guarantees instead of opening an execution
/// surface around them.
/// </remarks>
public sealed record SagaStepPayload
{
    /// <summary>Which built-in step behaviour this declaration is an instance of.</summary>
    [JsonPropertyName("kind")]
    public SagaStepKind Kind { get; init; }

    // --- PluginOp: the same triple a ring command names, resolved the same way (§8.2) ---

    /// <summary>The plugin that resolves the operation at the dispatcher.</summary>
    [JsonPropertyName("plugin")]
    public string Plugin { get; init; } = string.Empty;

    /// <summary>The operation dispatched through the engine.</summary>
    [JsonPropertyName("operation")]
    public string Operation { get; init; } = string.Empty;

    /// <summary>
    /// The action-catalog entry the engine checks authorization and scope against. Null
    /// means the step carries no catalog identity (a compensation intent's operation).
    /// </summary>
    [JsonPropertyName("actionId")]
    public string? ActionId { get; init; }

    /// <summary>
    /// Operation parameters.
    /// </summary>
    [JsonPropertyName("parameters")]
    public IReadOnlyDictionary<string, string>? Parameters { get; init; }

    /// <summary>
    /// Parks the case on the settling operation until it is signalled (US-0028). False
    /// means run through.
    /// </summary>
    [JsonPropertyName("suspendUntilSignal")]
    public bool SuspendUntilSignal { get; init; }

    // --- Refusal seam ---

    /// <summary>
    /// A stable refusal code (one of <see cref="SagaStepErrorCodes"/>) for a step that
    /// must fail rather than run as authored. Null on every step that runs.
    /// </summary>
    [JsonPropertyName("refusalCode")]
    public string? RefusalCode { get; init; }

    /// <summary>The plain reason paired with <see cref="RefusalCode"/>. Null likewise.</summary>
    [JsonPropertyName("refusalReason")]
    public string? RefusalReason { get; init; }
}
