using System.Collections.Generic;
using System.Linq;
using ValraVan.Workflow.Abstractions;

namespace ValraVan.Saga;

/// <summary>
/// The outcome of building an emitted Saga plan from effect declarations: the definition
/// itself plus the ids of the declarations that were deliberately left out.
/// </summary>
/// <param name="Plan">The plan, in declaration order.</param>
/// <param name="DroppedEffectIds">
/// Effect ids skipped because their <see cref="WorkflowEffect.OrphanPolicy"/> is the
/// declared <see cref="WorkflowOrphanPolicy.Drop"/> opt-out — the surfaced orphan signal
/// the user-function effects ADR names, collected so the caller can record or report
/// them rather than silently losing the work.
/// </param>
public sealed record WorkflowEffectPlanResult(
    AuthoredSagaDefinition Plan,
    IReadOnlyList<string> DroppedEffectIds);
