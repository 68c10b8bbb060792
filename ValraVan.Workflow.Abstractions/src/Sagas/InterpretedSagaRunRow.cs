/*
 * Holds one interpreted saga run: its definition key and version, completion state, timestamps and
 * steps.
 */
namespace ValraVan.Workflow.Abstractions.Sagas;

/// <summary>
/// Record equality compares Steps by list reference, not by the step rows it contains.
/// </summary>
public sealed record InterpretedSagaRunRow(
    string SagaId,
    string DefinitionKey,
    int DefinitionVersion,
    string Name,
    string Description,
    bool IsComplete,
    string TerminationCode,
    DateTimeOffset CreatedAt,
    DateTimeOffset UpdatedAt,
    IReadOnlyList<InterpretedSagaStepRow> Steps);
