namespace ValraVan.Workflow.Abstractions.Sagas;

/// <summary>
/// Durable per-step row pairing declared saga intent with interpreted execution status.
/// </summary>
public sealed record InterpretedSagaStepRow(string StepId, string ActionRef, string Status);
