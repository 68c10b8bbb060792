/*
 * Holds one saga definition's id, version, name, description and active flag as an immutable
 * record.
 */
namespace ValraVan.UI.Abstractions.Services;

public sealed record UiSagaDefinitionRow(
    string SagaId,
    int Version,
    string Name,
    string Description,
    bool IsActive);
