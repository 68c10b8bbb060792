using System;

namespace ValraVan.Workflow.Abstractions;

/// <summary>
/// One immutable version of a workflow definition: the definition itself, its
/// version number, whether it has been retired, and when it was created.
/// </summary>
public sealed record WorkflowDefinitionVersion(
    WorkflowDefinition Definition,
    int Version,
    bool Retired,
    DateTime CreatedAt);
