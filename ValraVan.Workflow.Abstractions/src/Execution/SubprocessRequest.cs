using ValraVan.Entities.Abstractions;

namespace ValraVan.Workflow.Abstractions.Execution;

/// <summary>
/// Launch descriptor for a callback-effect-bound subprocess case.
/// </summary>
public sealed record SubprocessRequest(
    string ChildCaseId,
    string DefinitionKey,
    WorkflowOperationScope Scope,
    EntityRef Entity,
    IReadOnlyDictionary<string, string?> StartInput,
    string? DefinitionScope = null);
