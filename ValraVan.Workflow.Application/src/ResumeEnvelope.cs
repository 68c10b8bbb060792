using ValraVan.Entities.Abstractions;
using ValraVan.Workflow.Abstractions;
using ValraVan.Workflow.Abstractions.Execution;

namespace ValraVan.Workflow.Application;

/// <summary>
/// The durable state of a suspended workflow fiber.
/// Self-sufficient for re-entry — carries entity, actor, scope, guard context,
/// a pre-hydrated definition snapshot for structure-drift detection, and the
/// worker-stamped exit event context published at suspend time (e.g. saga.step.id,
/// saga.instance.id) for token lifecycle event publication after resume.
/// Stored opaquely via IExecutionStorage.SaveSuspensionAsync.
///
/// Type tags are intentionally absent — reconstited from current plugin registry
/// using record field names and declared types as matching criteria (GRD-WF-COORD-001 §7.4).
/// </summary>
public sealed record ResumeEnvelope(
    EntityRef                            Entity,
    EntityActor                          Actor,
    WorkflowOperationScope               Scope,
    IReadOnlyDictionary<string, object>  GuardContext,
    WorkflowDefinition                   Definition,
    IReadOnlyDictionary<string, string>? EventContext = null);
