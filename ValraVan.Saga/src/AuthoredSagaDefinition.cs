/*
 * Immutable records describe a keyed, versioned saga as a read-only list of authored steps.
 */
using System.Collections.Generic;

namespace ValraVan.Saga;

/// <summary>
/// Omitted arguments leave Compensation null and ContinueOnFailure false.
/// </summary>
public sealed record AuthoredSagaStep(
    string StepId,
    SagaStepPayload Action,
    SagaStepPayload? Compensation = null,
    bool ContinueOnFailure = false);

public sealed record AuthoredSagaDefinition(
    string Key,
    int Version,
    IReadOnlyList<AuthoredSagaStep> Steps);
