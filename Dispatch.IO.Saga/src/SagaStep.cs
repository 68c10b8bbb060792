namespace Dispatch.IO.Saga;

/// <summary>
/// A single step in a saga definition. Immutable. The action and
/// compensation references resolve to whatever handler / transport the
/// caller wires up — Sagas does not introspect them.
/// </summary>
public sealed record SagaStep
{
    /// <summary>Stable identifier within the saga, e.g. <c>"step-1"</c>. Required.</summary>
    public required string StepId { get; init; }

    /// <summary>
    /// When <c>true</c>, a failure on this step does not abort the saga;
    /// the saga proceeds to the next step. Default <c>false</c>.
    /// </summary>
    public bool ContinueOnFailure { get; init; }

    /// <summary>
    /// Identifies the forward action the executor should invoke. Opaque to
    /// Sagas. Typical values: a fully-qualified handler type name, a
    /// transport URI, a route key.
    /// </summary>
    public required string ActionRef { get; init; }

    /// <summary>Optional opaque payload forwarded to the action handler.</summary>
    public string? Payload { get; init; }

    /// <summary>
    /// Identifies the compensation action for this step. Optional — a step
    /// with no <c>CompensationRef</c> is considered non-compensable.
    /// </summary>
    public string? CompensationRef { get; init; }

    /// <summary>
    /// Optional opaque payload forwarded to the compensation handler.
    /// </summary>
    public string? CompensationPayload { get; init; }
}
