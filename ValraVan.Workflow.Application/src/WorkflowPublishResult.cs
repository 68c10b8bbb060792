using System.Collections.Generic;
using ValraVan.Workflow.Abstractions;

namespace ValraVan.Workflow.Application;

/// <summary>
/// The outcome of publishing a workflow definition: whether it went live and the version assigned,
/// or why it was rejected.
/// </summary>
/// <param name="Published">Whether the definition was published.</param>
/// <param name="Version">The version assigned.</param>
/// <param name="Findings">The lint findings reported for the definition.</param>
public sealed record WorkflowPublishResult(bool Published, int Version, IReadOnlyList<LintFinding> Findings);
