using System;

namespace ValraVan.Workflow.Abstractions;

/// <summary>
/// A workflow definition version as resolved for one tenant, flagged with whether
/// it is a platform version and whether a version under the tenant's own scope
/// shadows it.
/// </summary>
public sealed record ScopedWorkflowDefinition(
    WorkflowDefinitionVersion Version,
    bool IsPlatform,
    bool ShadowedByTenantVersion);
