using ValraVan.Entities.Abstractions;
using ValraVan.Workflow.Abstractions.Execution;

namespace ValraVan.Workflow.Application;

/// <summary>
/// Optional first-advance block executed in the same transaction as workflow start.
/// Keep this as the fallback when the selected lifecycle profile cannot expose a
/// typed first-advance endpoint.
/// </summary>
/// <param name="TransitionId">Transition to trigger immediately after start.</param>
/// <param name="Entity">Persisted lifecycle instance attached to the workflow.</param>
/// <param name="Actor">Actor executing the first workflow transition.</param>
/// <param name="Scope">Explicit operation scope for workflow and lifecycle tenancy.</param>
/// <param name="GuardContext">Optional context consumed by transaction guard providers.</param>
public sealed record WorkflowInitialAdvance(
    string TransitionId,
    EntityRef Entity,
    EntityActor Actor,
    WorkflowOperationScope Scope,
    IReadOnlyDictionary<string, object>? GuardContext = null)
{
    /// <summary>
    /// Because this is a const, its value is copied into every referencing assembly at compile
    /// time. Changing it leaves already-built callers comparing against the old string until they
    /// are recompiled. Nothing in this record rejects a TransitionId equal to this value, so any
    /// check for it happens wherever the constant is compared.
    /// </summary>
    public const string InitialTransitionSentinel = "__initial__";
}

/// <summary>
/// Mandatory workflow start command.
/// </summary>
/// <param name="TenantId">Workflow operation scope.</param>
/// <param name="DefinitionKey">Published workflow definition key.</param>
/// <param name="Version">Optional explicit definition version. Null uses latest.</param>
/// <param name="Participants">Logical roles resolved as instance-level assignments.</param>
/// <param name="StartInput">Stateless workflow start parameters.</param>
/// <param name="DefinitionScope">
/// Definition discovery scope. Null uses a tenant-owned definition; published seed/shared
/// definitions use <see cref="ValraVan.Lifecycle.Runtime.Kernel.BlueprintDefinitionProviderOptions.SharedScope"/>.
/// </param>
/// <param name="InitialNode">Optional explicit workflow entry node. Null uses the definition Initial node.</param>
/// <param name="WorkflowId">Testability-only injection. Production start always allocates a new workflow id.</param>
/// <param name="InitialAdvance">Optional actor advance applied in the same transaction.</param>
public sealed record WorkflowStartRequest(
    string TenantId,
    string DefinitionKey,
    int? Version,
    IReadOnlyDictionary<string, string> Participants,
    IReadOnlyDictionary<string, string> StartInput,
    string? InitialNode = null,
    string? WorkflowId = null,
    WorkflowInitialAdvance? InitialAdvance = null,
    string? DefinitionScope = null);
