using System;
using System.Collections.Generic;

namespace Dispatch.IO.Saga;

/// <summary>
/// Static snapshot of how much of a saga's unwind is actually possible.
/// Steps without a <see cref="SagaStep.CompensationRef"/> cannot be walked
/// back, so surfacing the asymmetry here gives operators (and dashboards)
/// a one-call answer to "was the unwind complete?".
/// </summary>
/// <param name="Total">Total step count in the saga definition.</param>
/// <param name="Compensable">Steps that have a non-empty <c>CompensationRef</c>.</param>
/// <param name="UncompensatedStepIds">StepIds of the steps that have no compensation wired up.</param>
public sealed record SagaCompensationCoverage(
    int Total,
    int Compensable,
    IReadOnlyList<string> UncompensatedStepIds)
{
    /// <summary>True when every step is compensable. Also true when the saga has no steps.</summary>
    public bool IsComplete => Compensable == Total;

    /// <summary>True when no steps are compensable.</summary>
    public bool IsNone => Compensable == 0 && Total > 0;

    /// <summary>True when at least one step is compensable but at least one isn't (mixed-asymmetry case).</summary>
    public bool IsPartial => Compensable > 0 && Compensable < Total;

    /// <summary>Computes coverage from a step list. Pure function over the saga definition; no store I/O.</summary>
    public static SagaCompensationCoverage Of(IReadOnlyList<SagaStep> steps)
    {
        ArgumentNullException.ThrowIfNull(steps);

        var missing = new List<string>();
        foreach (var step in steps)
        {
            // An empty string counts as missing, the same as null, while a whitespace-only ref
            // counts as compensable.
            if (string.IsNullOrEmpty(step.CompensationRef))
            {
                // Ids are kept in definition order, and a duplicate StepId is listed once per
                // occurrence.
                missing.Add(step.StepId);
            }
        }

        // Compensable is derived from the missing count. For example, 5 steps with 2 missing gives
        // 3, so IsPartial holds. An empty list gives 0 of 0, which reads as complete.
        return new SagaCompensationCoverage(
            Total: steps.Count,
            Compensable: checked(steps.Count - missing.Count),
            UncompensatedStepIds: missing);
    }
}
