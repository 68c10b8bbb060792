/*
 * Repopulates the workflow read model by replaying the event store. RebuildAsync gathers start
 * envelopes under each stored name for WorkflowStarted, reduces them to distinct case ids, loads
 * each case through the repository and upserts its WorkflowProjector projection. A case that
 * cannot be loaded is counted as missing and skipped rather than ending the run. The projection
 * timestamp comes from LastOccurrenceAsync, which reads the case's full stream.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using ValraVan.Storage.Abstractions;
using ValraVan.Workflow.Abstractions;

namespace ValraVan.Workflow.Application;

/// <summary>
/// Rebuilds the workflow read model from the event store, so an empty store can be repopulated.
/// The caller awaits its result.
/// </summary>
public sealed class WorkflowReadModelRebuilder
{
    private readonly ILogger<WorkflowReadModelRebuilder>? _logger;
    private readonly IEventStore _eventStore;
    private readonly IWorkflowInstanceRepository _cases;
    private readonly IWorkflowReadModelWriter _writer;
    private readonly ITenantAliases? _aliases;

    public WorkflowReadModelRebuilder(IEventStore eventStore, IWorkflowInstanceRepository cases, IWorkflowReadModelWriter writer, ILogger<WorkflowReadModelRebuilder>? logger = null, ITenantAliases? aliases = null)
    {
        _eventStore = eventStore;
        _cases = cases;
        _writer = writer;
        _logger = logger;
        _aliases = aliases;
    }

    /// <summary>
    /// Replays every case the event store knows (enumerated via its <c>WorkflowStarted</c> envelopes,
    /// legacy alias included) and upserts each one's projection.
    /// </summary>
    public async Task<WorkflowRebuildResult> RebuildAsync(CancellationToken ct = default)
    {
        // The legacy CaseStarted alias is enumerated too.
        var starts = new List<EventEnvelope>();
        // StoredNamesFor yields "WorkflowStarted" plus aliases such as "CaseStarted", so cases
        // stored before the rename are found too.
        foreach (var eventType in WorkflowEventTypeMap.StoredNamesFor(typeof(WorkflowStarted)))
            starts.AddRange(await _eventStore.GetEventsByTypeAsync(eventType, cancellationToken: ct).ConfigureAwait(false));
        var projected = 0;
        var missing = 0;

        // Ordinal Distinct collapses repeated start envelopes, including one under each name, so a
        // case is projected and counted once.
        foreach (var caseId in starts.Select(e => e.AggregateId).Distinct(StringComparer.Ordinal))
        {
            // Checked once per case before loading; cancelling throws instead of returning partial
            // counts.
            ct.ThrowIfCancellationRequested();
            var @case = await _cases.LoadAsync(caseId, ct).ConfigureAwait(false);
            if (@case is null)
            {
                missing++;
                _logger?.LogWarning("Rebuild: case {WorkflowId} has a WorkflowStarted but no loadable stream", caseId);
                continue;
            }

            // Uses the StoredAt of the stream's last envelope, so the rebuilt summary reflects the
            // case's latest event, not the rebuild time.
            var occurredAt = await LastOccurrenceAsync(caseId, ct).ConfigureAwait(false);
            await _writer.UpsertAsync(WorkflowProjector.Project(@case, occurredAt, _aliases), ct).ConfigureAwait(false);
            projected++;
        }

        _logger?.LogInformation("Rebuild projected {Projected} case(s), {Missing} missing", projected, missing);
        return new WorkflowRebuildResult(projected, missing);
    }

    private async Task<DateTime> LastOccurrenceAsync(string caseId, CancellationToken ct)
    {
        var events = await _eventStore.GetEventsAsync(caseId, ct).ConfigureAwait(false);
        // An empty stream yields DateTime.UnixEpoch.
        return events.LastOrDefault()?.StoredAt ?? DateTime.UnixEpoch;
    }
}
