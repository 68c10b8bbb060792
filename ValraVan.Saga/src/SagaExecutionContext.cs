using System.Collections.Generic;
using ValraVan.Entities.Abstractions;
using ValraVan.Workflow.Abstractions.Execution;

namespace ValraVan.Saga;

/// <summary>
/// Everything a step or its compensation needs. Carries the
/// <see cref="WorkflowOperationScope"/> of the workflow operation.
/// </summary>
public sealed record SagaExecutionContext(
    WorkflowOperationScope Scope,
    IReadOnlyDictionary<string, string> Parameters)
{
    /// <summary>
    /// Entity and DefinitionScope are optional init-only members; both stay null unless set in an
    /// initializer.
    /// </summary>
    public EntityRef? Entity { get; init; }

    public string? DefinitionScope { get; init; }
}
