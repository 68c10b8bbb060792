namespace ValraVan.Workflow.Abstractions;

/// <summary>
/// The durable record of a parked effect. Carried on SuspendToken and Suspended;
/// the deadline is a timer meta-token, processed in due-time order with full trace.
/// </summary>
public sealed record Suspension(
    string Node,
    string TransitionId,
    int    EffectIndex,
    string RequestId);
