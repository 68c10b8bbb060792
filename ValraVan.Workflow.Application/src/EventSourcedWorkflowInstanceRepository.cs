using System.Text.Json;
using Dispatch.IO;
using ValraVan.Storage.Abstractions;
using Microsoft.Extensions.Logging;
using ValraVan.SharedKernel;
using ValraVan.Workflow.Abstractions;

namespace ValraVan.Workflow.Application;

/// <summary>
/// Persists workflow instances as an append-only event stream per instance id.
/// <see cref="IEventStore"/> is the only write path.
///
/// On <see cref="SaveAsync"/> the uncommitted tail is appended and cleared; <see cref="LoadAsync"/> rehydrates by
/// deserializing the stored domain events back and replaying them into a fresh instance.
///
/// When an <see cref="IEventBus"/> is wired, each workflow event is also published AFTER it is durable (store-first,
/// then bus): a save that fails to append publishes nothing. <see cref="IEventBus"/> is optional: <c>null</c> keeps
/// reads/writes store-only. New workflow events are routed by <see cref="WorkflowRoutingKeys"/>; events without a
/// routing key are not published (a warning is logged). Rehydrated events are already-durable history and are never
/// re-published.
/// </summary>
public sealed class EventSourcedWorkflowInstanceRepository : IWorkflowInstanceRepository
{
    private readonly IEventStore _eventStore;
    private readonly IEventBus? _eventBus;
    private readonly ILogger<EventSourcedWorkflowInstanceRepository>? _logger;

    public EventSourcedWorkflowInstanceRepository(
        IEventStore eventStore,
        IEventBus? eventBus = null,
        ILogger<EventSourcedWorkflowInstanceRepository>? logger = null)
    {
        _eventStore = eventStore;
        _eventBus = eventBus;
        _logger = logger;
    }

    public async Task SaveAsync(WorkflowInstance @case, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(@case);

        // Snapshot the tail before it is cleared below; this list is what gets published. With
        // Version 7 and 3 uncommitted events, the expected stream version is 4.
        var uncommitted = @case.GetUncommittedEvents().ToList();
        if (uncommitted.Count == 0) return; // nothing transitioned since the last save

        // The version the stream must be at before this tail is appended.
        var expectedVersion = @case.Version - uncommitted.Count;

        // Append first: if the store rejects the tail, nothing is cleared and nothing is published (fail fast).
        await _eventStore.AppendBatchAsync(uncommitted, expectedVersion, ct).ConfigureAwait(false);

        // Cleared only after a successful append. If the append throws, the tail stays
        // uncommitted, so a retry resends it with the same expected version.
        @case.ClearUncommittedEvents();

        await PublishAsync(@case, uncommitted, ct).ConfigureAwait(false);
    }

    public async Task<WorkflowInstance?> LoadAsync(string caseId, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(caseId);

        var history = (await _eventStore.GetEventsAsync(caseId, ct).ConfigureAwait(false)).ToList();

        var rehydrated = new List<IDomainEvent>(history.Count);
        foreach (var envelope in history)
        {
            // Entries with no data, an unmapped type, or a null deserialization are skipped. The
            // instance is rebuilt from the recognized events only.
            if (string.IsNullOrEmpty(envelope.EventData)) continue;
            if (!WorkflowEventTypeMap.TryResolve(envelope.EventType, out var clrType)) continue;

            var evt = JsonSerializer.Deserialize(envelope.EventData, clrType, WorkflowSerialization.Options) as IDomainEvent;
            if (evt is null) continue;

            // Rebind each workflow event to the stream it was loaded from.
            if (evt is WorkflowEvent we) we.BindStream(caseId);

            rehydrated.Add(evt);
        }

        // A stream with no recognized events loads as null, the same as a missing stream.
        return rehydrated.Count == 0
            ? null
            : WorkflowInstance.FromHistory(caseId, rehydrated);
    }

    // Publishes each new workflow event as a fire-and-forget notification, only after the batch append succeeded.
    private async Task PublishAsync(WorkflowInstance @case, List<IDomainEvent> events, CancellationToken ct)
    {
        // Without a bus, saving only writes to the store.
        if (_eventBus is null) return;

        var definitionKey = @case.DefinitionKey;

        foreach (var evt in events)
        {
            string? routingKey;
            // Only WorkflowEvent instances get a routing key; every other IDomainEvent in the tail
            // is stored but not published.
            switch (evt)
            {
                case WorkflowEvent workflowEvent:
                    routingKey = WorkflowRoutingKeys.Build(workflowEvent, definitionKey);
                    break;

                default:
                    continue; // other IDomainEvents are not published
            }

            if (routingKey is null)
            {
                _logger?.LogWarning("WorkflowInstance event {EventType} has no routing key and was NOT published — add it to WorkflowRoutingKeys.Build, or subscribers will silently never see it", evt.GetType().Name);
                continue;
            }

            try
            {
                // Best-effort publish: capture and log a failure, but never let it reach
                // the caller. The event is already durable in the store by this point
                // (store-first, then bus), so a transport hiccup loses no authoritative data.
                // The event is passed dynamically so the bus sees its concrete runtime type.
                await _eventBus.PublishAsync(
                    (dynamic)evt,
                    new PublishOptions
                    {
                        RoutingKey = routingKey,
                    },
                    ct).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // A failed publish does not stop the rest of the batch. A cancellation from ct is
                // caught and logged here in the same way.
                _logger?.LogWarning(ex, "Failed to publish case event {EventType} for case {WorkflowId} on {RoutingKey}",
                    evt.GetType().Name,
                    @case.Id,
                    routingKey);
            }
        }
    }
}
