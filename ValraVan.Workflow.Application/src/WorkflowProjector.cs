using System;
using System.Linq;
using ValraVan.Workflow.Abstractions;

namespace ValraVan.Workflow.Application;

/// <summary>
/// Projects a replayed <see cref="WorkflowInstance"/> into the detail shape its read model stores.
/// The same projection serves live recording and the rebuild, so both paths produce the same detail.
/// </summary>
public static class WorkflowProjector
{
    /// <summary>
    /// <paramref name="occurredAt"/> is the timestamp of the event that triggered the projection —
    /// the caller's timestamp, never the projector's clock. <paramref name="aliases"/>
    /// resolves tenant display names for the summary.
    /// </summary>
    public static WorkflowDetail Project(WorkflowInstance @case, DateTime occurredAt, ITenantAliases? aliases = null)
    {
        // Marking and suspensions are read from the instance, so a null one must fail here rather
        // than part way through.
        ArgumentNullException.ThrowIfNull(@case);

        // Ordering by token id gives a stable token order, so a live projection and a rebuilt one
        // list the same tokens in the same sequence.
        var places = @case.Marking
            .OrderBy(t => t.Id.Value)
            .Select(t =>
            {
                // A token is counted as suspended only when the instance holds a suspension for
                // its id; the request id is carried along so the view can show what it waits on.
                var suspension = @case.SuspensionFor(t.Id);
                return new WorkflowTokenView(t.Id.Value, t.Node, t.Scope.ToString(), suspension is not null, suspension?.RequestId);
            })
            .ToList();
        var suspended = places.Count(t => t.Suspended);

        // The same timestamp fills both time fields, so a rebuilt summary carries the last event
        // time in each rather than an original start time.
        var summary = new WorkflowSummary(
            @case.Id,
            WorkflowId.TenantOf(@case.Id, aliases),
            @case.DefinitionKey,
            @case.DefinitionVersion,
            StatusOf(@case, places.Count, suspended),
            places.Count,
            suspended,
            occurredAt,
            occurredAt,
            @case.FailureReason);

        return new WorkflowDetail(summary, places, @case.Participants);
    }

    /// <summary>
    /// Failure wins over everything; an empty marking counts as completed even without the
    /// completed flag; suspended needs every token suspended, so 2 of 3 suspended is still Running.
    /// </summary>
    private static WorkflowStatus StatusOf(WorkflowInstance @case, int tokenCount, int suspendedCount) =>
        @case.Failed ? WorkflowStatus.Failed
      : tokenCount == 0 || @case.Completed ? WorkflowStatus.Completed
      : suspendedCount == tokenCount ? WorkflowStatus.Suspended
      : WorkflowStatus.Running;
}
