using System.Text.Json;
using Dispatch;
using ValraVan.Application.Abstractions;
using ValraVan.Storage.Abstractions;
using ValraVan.Storage.EfCore;
using ValraVan.Application.Abstractions.Models;
using ValraVan.Domain.Aggregates;
using ValraVan.Domain.Events;
using ValraVan.Domain.Repositories;
using ValraVan.SharedKernel;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using FocusItem = ValraVan.Application.Abstractions.Models.FocusItem;

namespace ValraVan.Infrastructure.Repositories;

/// <summary>
/// Event-sourced focus repository with Redis snapshot projection.
///
/// Write path: ES commit is strongly consistent (append + version check).
///   Redis projection is best-effort — failure leaves ES authoritative.
///
/// Read path: Try Redis snapshot → deserialize → return.
///   On cache miss (key expired, cold start): reconstruct from ES → project to Redis → return.
///
/// Focus index: Redis SET maintained on ES append — enables admin listing without SCAN.
///
/// Version conventions:
///   snapshot.Version = next ES stream position to apply
///   event envelope versions: 1, 2, 3, ... (1-based, ES authority)
///   ApplyEvent is only called for newer version events
/// </summary>
public class EventSourcedFocusRepository : IFocusRepository
{
    private readonly IEventStore _eventStore;
    private readonly IFocusCoherenceStore _coherenceStore;
    private readonly IFocusCursorStore _cursorStore;
    private readonly IPublisher? _publisher;
    /// <summary>
    /// This may be null only when there is no publisher, as the constructor check enforces.
    /// </summary>
    private readonly ValraVanDbContext? _scopedContext;
    private readonly ILogger<EventSourcedFocusRepository> _logger;

    public EventSourcedFocusRepository(
        IEventStore eventStore,
        IFocusCoherenceStore coherenceStore,
        IFocusCursorStore cursorStore,
        ILogger<EventSourcedFocusRepository> logger,
        IPublisher? publisher = null,
        ValraVanDbContext? scopedContext = null)
    {
        _eventStore = eventStore;
        _coherenceStore = coherenceStore;
        _cursorStore = cursorStore;
        _logger = logger;
        _publisher = publisher;
        _scopedContext = scopedContext;

        // A publisher stages its outbox rows into _scopedContext. Without the
        // scoped context there is nothing to discard them from when an append
        // fails — they would commit on the next unrelated save, with no event
        // behind them.
        if (_publisher is not null && _scopedContext is null)
            throw new ArgumentNullException(nameof(scopedContext),
                "A publisher stages outbox rows, so the scoped DbContext they " +
                "stage into is required to discard them when an append fails.");
    }

    // =========================================================================
    // Write
    // =========================================================================

    public async Task SaveAsync(Focus focus, CancellationToken ct = default)
    {
        var events = focus.GetUncommittedEvents();
        if (events.Count == 0)
            return;

        // Expected version = current version minus the events we're appending.
        // If another server committed concurrently, this will throw ConcurrencyConflictException.
        var expectedVersion = focus.Version - events.Count;

        // Snapshot the context before staging the outbox rows below, so a failed
        // append can pull them back out by identity. The standard consumers run in
        // their own contexts and never see this transaction's work; a handler on
        // the same scoped context would -- which is why this is not optional.
        var pending = PendingWrites.Capture(_scopedContext!);

        // Stage before appending, for the same reason: once the append commits,
        // the event is already authoritative, and a crash before publishing would
        // orphan it from its outbox row for good.
        await PublishOutboxEventsAsync(focus, events, ct);

        // Only the append decides whether the save fails. Staged outbox rows are rolled back here,
        // but nothing above has touched Redis yet, so no cleanup is needed there.
        try
        {
            // 1. ES append + concurrency check (strongly consistent)
            await _eventStore.AppendBatchAsync(events, expectedVersion, ct);
        }
        catch
        {
            // The ES append is the authority, so a failed append means the caller
            // retries and takes the unchanged path -- and a retry must not inherit
            // the first attempt's staged rows.
            pending.DiscardAdded();
            // A bare throw keeps the original exception and stack, so callers can still catch the
            // concurrency conflict by its type.
            throw;
        }

        // 2. Redis snapshot projection (best-effort -- here and for everything
        //    below, since ES, not Redis or the outbox, is authoritative). The
        //    save itself succeeds either way.
        try
        {
            // The snapshot is written before the index entry. A listing can therefore show a key
            // only once its snapshot write has been attempted.
            await ProjectToRedisAsync(focus, ct);
            await _coherenceStore.AddToFocusIndexAsync(focus.FocusKey, ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Same self-healing pattern as messages: if Redis projection fails,
            // the snapshot will be reconstructed from ES on next read.
            _logger.LogError(ex,
                "Redis projection failed for Focus {FocusKey} (version {Version}) " +
                "after ES commit; snapshot will self-heal on next read via ES replay",
                focus.FocusKey, focus.Version);
        }

        // Reached only after a successful append, whether or not the projection worked. If the
        // append throws, the events stay uncommitted, so a retry resends the same batch.
        focus.ClearUncommittedEvents();
        _logger.LogDebug(
            "Saved {EventCount} events for Focus {FocusKey} (version {Version})",
            events.Count, focus.FocusKey, focus.Version);
    }

    // =========================================================================
    // Read
    // =========================================================================

    public async Task<Focus?> LoadAsync(string focusKey, CancellationToken ct = default)
    {
        // Try Redis snapshot first (fast path ~sub-ms)
        var json = await _coherenceStore.GetFocusJsonAsync(focusKey, ct);
        if (json is not null)
        {
            return await LoadFromSnapshotAsync(focusKey, json, ct);
        }

        // Snapshot miss (key expired or cold start): reconstruct from ES
        return await LoadFromEventStoreAsync(focusKey, ct);
    }

    // =========================================================================
    // Redis projection
    // =========================================================================

    private async Task ProjectToRedisAsync(Focus focus, CancellationToken ct)
    {
        // Cursor snapshots, before the focus record: a load that finds the new version must also
        // find the cursors as they stand at it, or it saves on top of the old ones.
        foreach (var (agentId, cursor) in focus.Cursors)
        {
            var cursorData = MapToCursorData(cursor);
            var cursorJson = JsonSerializer.Serialize(cursorData, SafeJson.CamelCase);
            // Each cursor is written under its own agent key. Projecting a focus therefore
            // rewrites every cursor it currently holds.
            await _cursorStore.SetCursorJsonAsync(focus.FocusKey, agentId, cursorJson, ct);
        }

        // Focus snapshot
        var focusData = MapToFocusData(focus);
        // Both the snapshot and the cursor entries use the same camel-case options as the read
        // path, so the property names match on load.
        var json = JsonSerializer.Serialize(focusData, SafeJson.CamelCase);
        await _coherenceStore.SetFocusJsonAsync(focus.FocusKey, json, ct);
    }

    // =========================================================================
    // DTO mapping — aggregate → projection (Domain → Application.Abstractions)
    // =========================================================================
    //
    // Supremacy: the domain holds the proposal shape and its closed state enums;
    // the Application projection it is read back as keeps free-form strings so a
    // snapshot in an older shape still deserializes and upcasts at read time. The
    // enums are the aggregate's internal truth and never cross this boundary.

    private static FocusData MapToFocusData(Focus focus)
    {
        return new FocusData
        {
            FocusKey = focus.FocusKey,
            TenantId = focus.TenantId,
            AgentId = focus.AgentId,
            CreatedAt = focus.CreatedAt,
            FocusText = focus.FocusText,
            FocusVector = focus.FocusVector,
            Status = focus.Status.ToString().ToLowerInvariant(),
            Mode = focus.Mode.ToString(),
            SceneSetterId = focus.SceneSetterId,
            TaskList = focus.TaskList is not null ? MapToTaskListData(focus.TaskList) : null,
            Items = focus.Items.Select(MapToFocusItemData).ToList(),
            UpdatedAt = focus.UpdatedAt,
            Version = focus.Version,
            LastPersistedVersion = focus.Version,
            TempLeaderId = focus.TempLeaderId,
            ElectionTimestamp = focus.ElectionTimestamp,
            HandoffSummary = focus.HandoffSummary,
            QuorumStatus = focus.QuorumStatus,
            ParentSnapshotId = focus.ParentSnapshotId,
            CommittedAt = focus.CommittedAt,
            CommittedBy = focus.CommittedBy,
            SnapshotId = focus.SnapshotId,
            Memories = focus.Memories.Select(m => new FocusMemoryData
            {
                Id = m.Id,
                Content = m.Content,
                Category = m.Category,
                ProducedBy = m.ProducedBy,
                CreatedAt = m.CreatedAt,
                Metadata = m.Metadata is not null ? new Dictionary<string, string>(m.Metadata) : null
            }).ToList(),
            MemoryCount = focus.MemoryCount
        };
    }

    private static FocusTaskListData MapToTaskListData(FocusTaskList taskList)
    {
        return new FocusTaskListData
        {
            Tasks = taskList.Tasks.Select(t => new FocusTaskData
            {
                // The task's own id, not a positional "T1"/"T2" minted here:
                // the ids are real, stable, build-generated identifiers that
                // the projected fold events resolve against
                Id = t.Id,
                Description = t.Description,
                Expertise = t.Expertise,
                Status = t.Status.ToString(),
                ClaimedBy = t.ClaimedBy,
                ClaimedAt = t.ClaimedAt,
                CompletedAt = t.CompletedAt,
                Phase = t.Phase,
                DependsOn = t.DependsOn
            }).ToList(),
            CreatedAt = taskList.CreatedAt
        };
    }

    private static FocusItem MapToFocusItemData(Domain.Aggregates.FocusItem item)
    {
        return new FocusItem
        {
            Key = item.Key,
            Type = item.Type.ToString().ToLowerInvariant(),
            Tags = item.Tags,
            Content = item.Content,
            Distance = item.Distance,
            CreatedAt = item.CreatedAt,
            UpdatedAt = item.UpdatedAt,
            Ttl = item.TtlSeconds,
            ExpType = item.ExpType?.ToString(),
            ParentIds = item.ParentIds,
            ChildIds = item.ChildIds,
            DatabaseId = item.DatabaseId
        };
    }

    private static FocusCursorData MapToCursorData(FocusCursor cursor)
    {
        // Only write Driver when at least one driver-config field differs from the constructor defaults,
        // so manual-cursor wire format stays byte-identical to the pre-driver-config baseline.
        var hasDriverConfig = cursor.DriverType == "agent"
                              || cursor.Synthesis is not null
                              || cursor.Error is not null
                              || cursor.ToolCallCount > 0
                              || cursor.TokensUsed > 0
                              || !string.IsNullOrEmpty(cursor.Instruction);

        return new FocusCursorData
        {
            AgentId = cursor.AgentId,
            ModelTier = cursor.ModelTier.ToString(),
            Expertise = cursor.Expertise,
            ClaimedTasks = cursor.ClaimedTasks.Count > 0 ? cursor.ClaimedTasks : null,
            Position = cursor.Position,
            Findings = cursor.Findings.Select(f => new CursorFindingData
            {
                Id = f.Id,
                Content = f.Content,
                VoteScore = f.VoteScore,
                Status = f.Status.ToString(),
                CreatedAt = f.CreatedAt,
                UpdatedAt = f.UpdatedAt
            }).ToList(),
            BoundaryMarkers = cursor.BoundaryMarkers.Select(b => new BoundaryMarkerData
            {
                Area = b.Area,
                Status = b.Status.ToString(),
                MarkedAt = b.MarkedAt
            }).ToList(),
            CreatedAt = cursor.CreatedAt,
            LastHeartbeat = cursor.LastHeartbeat,
            Status = cursor.Status.ToString(),
            DriverType = cursor.DriverType,
            Driver = hasDriverConfig ? new CursorDriverConfig
            {
                ProviderId = cursor.ProviderId ?? string.Empty,
                Instruction = cursor.Instruction ?? string.Empty,
                MaxToolCalls = cursor.MaxToolCalls,
                TimeoutMs = cursor.TimeoutMs,
                ToolAllowlist = cursor.ToolAllowlist,
                TriggeredBy = cursor.TriggeredBy,
                RunId = cursor.RunId,
                ToolCallCount = cursor.ToolCallCount,
                TokensUsed = cursor.TokensUsed,
                Synthesis = cursor.Synthesis,
                Error = cursor.Error
            } : null
        };
    }

    // =========================================================================
    // Read paths
    // =========================================================================

    /// <summary>
    /// Fast path: reconstruct Focus from Redis snapshot + delta events after snapshot version.
    /// </summary>
    private async Task<Focus?> LoadFromSnapshotAsync(
        string focusKey, string focusJson, CancellationToken ct)
    {
        try
        {
            var data = JsonSerializer.Deserialize<FocusData>(focusJson, SafeJson.CamelCase);
            // A snapshot whose JSON is the literal null gives no focus. This path returns null
            // without trying ES.
            if (data is null)
                return null;

            // Load cursor snapshots from dedicated keys
            var cursors = await _cursorStore.GetAllCursorsAsync(focusKey, ct);
            // Cursors are read from their own keys, keyed by the agent id the store returns. A
            // cursor entry that deserializes to null is skipped, and the focus loads without it.
            var cursorDict = new Dictionary<string, FocusCursor>();
            foreach (var (agentId, cursorJson) in cursors)
            {
                var cursorData = JsonSerializer.Deserialize<FocusCursorData>(cursorJson, SafeJson.CamelCase);
                if (cursorData is not null)
                    cursorDict[agentId] = MapFromCursorData(cursorData);
            }

            // Hydrate domain object from data
            var focus = Focus.FromSnapshot(
                id: focusKey,
                focusKey: data.FocusKey,
                focusText: data.FocusText,
                status: ParseStatus(data.Status),
                mode: ParseMode(data.Mode),
                sceneSetterId: data.SceneSetterId,
                taskList: data.TaskList is not null ? MapFromTaskListData(data.TaskList) : null,
                items: data.Items?.Select(MapFromFocusItemData).ToList() ?? [],
                cursors: cursorDict,
                tempLeaderId: data.TempLeaderId,
                electionTimestamp: data.ElectionTimestamp,
                handoffSummary: data.HandoffSummary,
                quorumStatus: data.QuorumStatus,
                parentSnapshotId: data.ParentSnapshotId,
                committedAt: data.CommittedAt,
                committedBy: data.CommittedBy,
                snapshotId: data.SnapshotId,
                digestSummary: null,
                focusVector: data.FocusVector,
                snapshotVersion: data.Version,
                memories: data.Memories?.Select(m => new FocusMemory
                {
                    Id = m.Id,
                    Content = m.Content,
                    Category = m.Category,
                    ProducedBy = m.ProducedBy,
                    CreatedAt = m.CreatedAt,
                    Metadata = m.Metadata
                }).ToList(),
                memoryCount: data.MemoryCount,
                tenantId: data.TenantId,
                agentId: data.AgentId,
                createdAt: data.CreatedAt);

            // Apply delta events after snapshot version (snapshot.Version = next stream position)
            if (focus.Version > 0)
            {
                // The snapshot stores focus.Version as it stood at save time, which counts every
                // event already folded into it, so the delta starts one past it. For example, a
                // snapshot saved at version 5 already reflects events 1 to 5, so only events from
                // position 6 onward are read and replayed.
                var newEvents = await _eventStore.GetEventsAsync(focus.Id, focus.Version + 1, ct);
                var domainEvents = newEvents.ToList();
                if (domainEvents.Count > 0)
                {
                    var eventList = domainEvents
                        .Where(e => e.Event is not null)
                        .Select(e => e.Event!);
                    focus.LoadFromHistory(eventList);
                    // Re-project only when the delta was non-empty, so the next read finds a
                    // snapshot that already includes these events and skips the replay.
                    await ProjectToRedisAsync(focus, ct);
                }
            }

            return focus;
        }
        catch (JsonException ex)
        {
            _logger.LogWarning(ex,
                "Failed to deserialize Focus snapshot from Redis for {FocusKey}, falling back to ES",
                focusKey);
            // The replay also re-projects the snapshot, which replaces the unreadable one.
            return await LoadFromEventStoreAsync(focusKey, ct);
        }
    }

    /// <summary>
    /// Cold start: reconstruct Focus entirely from event store, then project to Redis.
    /// </summary>
    private async Task<Focus?> LoadFromEventStoreAsync(string focusKey, CancellationToken ct)
    {
        var events = await _eventStore.GetEventsAsync(focusKey, ct);
        var eventList = events.ToList();

        // A stream with no events means the focus does not exist.
        if (eventList.Count == 0)
            return null;

        var domainEvents = eventList
            .Where(e => e.Event is not null)
            .Select(e => e.Event!)
            .ToList();

        // If every stored envelope has a null event, nothing can be folded, so this is treated as
        // missing too.
        if (domainEvents.Count == 0)
            return null;

        var focus = Focus.FromEvents(focusKey, domainEvents);

        // Project reconstructed state to Redis so next read is fast
        await ProjectToRedisAsync(focus, ct);

        // Add to index (idempotent SADD)
        await _coherenceStore.AddToFocusIndexAsync(focusKey, ct);

        _logger.LogInformation(
            "Cold start: reconstructed Focus {FocusKey} from {EventCount} events, projected to Redis",
            focusKey, domainEvents.Count);

        return focus;
    }

    // =========================================================================
    // Outbox publishing (inline, same transaction)
    // =========================================================================

    /// <summary>
    /// Stages the outbox rows for a batch of focus events.
    ///
    /// Caller contract: this must run BEFORE the event store append, and the
    /// same <c>_scopedContext</c> must be saved afterwards by the CommandBus
    /// pipeline. The Postgres <c>IEventStore</c> flushes the scoped context as
    /// part of its append, so a later <c>PublishAsync</c> would stage rows that
    /// nothing ever writes -- the event commits without its outbox row, which is
    /// exactly the failure no dispatcher polling the table can see.
    ///
    /// Publishing stays best-effort relative to ES, which is the authority: a
    /// staging failure is logged and never fails the write.
    /// </summary>
    private async Task PublishOutboxEventsAsync(
        Focus focus,
        IReadOnlyCollection<IDomainEvent> events,
        CancellationToken ct)
    {
        // Without a publisher nothing is staged, so the scoped context may legitimately be null.
        if (_publisher is null)
            return;

        // Filter to integration events only (InternalCursorEvent excluded)
        var pubEvents = events
            .Where(e => e is Domain.Events.IFocusIntegrationEvent)
            .ToList();

        if (pubEvents.Count == 0)
            return;

        try
        {
            foreach (var evt in pubEvents)
            {
                // The cast to dynamic makes the publish call bind to the event's runtime type
                // rather than to the interface type of the list element.
                await _publisher.PublishAsync((dynamic)evt, ct);
            }
        }
        catch (Exception ex)
        {
            // Log but don't fail - ES is authoritative, outbox is best-effort
            _logger.LogWarning(ex,
                "Failed to publish {Count} focus events to outbox", pubEvents.Count);
        }
    }

    private static FocusCursor MapFromCursorData(FocusCursorData data)
    {
        return new FocusCursor
        {
            AgentId = data.AgentId,
            ModelTier = Enum.TryParse<ModelTier>(data.ModelTier, true, out var t) ? t : ModelTier.Deep,
            Expertise = data.Expertise,
            ClaimedTasks = data.ClaimedTasks ?? [],
            Position = data.Position,
            Findings = data.Findings?.Select(f => new CursorFinding
            {
                Id = f.Id,
                Content = f.Content,
                VoteScore = f.VoteScore,
                Status = Enum.TryParse<FindingStatus>(f.Status, true, out var s) ? s : FindingStatus.Open,
                CreatedAt = f.CreatedAt,
                UpdatedAt = f.UpdatedAt
            }).ToList() ?? [],
            BoundaryMarkers = data.BoundaryMarkers?.Select(b => new BoundaryMarker
            {
                Area = b.Area,
                Status = Enum.TryParse<BoundaryStatus>(b.Status, true, out var bs) ? bs : BoundaryStatus.ConfirmedClean,
                MarkedAt = b.MarkedAt
            }).ToList() ?? [],
            CreatedAt = data.CreatedAt,
            LastHeartbeat = data.LastHeartbeat,
            // complete_cursor writes "Completed" or "Error" on the entry of a cursor it has finished.
            Status = Enum.TryParse<CursorStatus>(data.Status, true, out var cs) ? cs
                : data.Status is "Completed" or "Error" ? CursorStatus.Archived : CursorStatus.Active,
            DriverType = data.DriverType ?? "manual",
            ProviderId = data.Driver?.ProviderId,
            Instruction = data.Driver?.Instruction,
            MaxToolCalls = data.Driver?.MaxToolCalls ?? 50,
            TimeoutMs = data.Driver?.TimeoutMs ?? 300000,
            ToolAllowlist = data.Driver?.ToolAllowlist,
            TriggeredBy = data.Driver?.TriggeredBy,
            RunId = data.Driver?.RunId,
            ToolCallCount = data.Driver?.ToolCallCount ?? 0,
            TokensUsed = data.Driver?.TokensUsed ?? 0,
            Synthesis = data.Driver?.Synthesis,
            Error = data.Driver?.Error
        };
    }

    private static FocusTaskList? MapFromTaskListData(FocusTaskListData data)
    {
        // A task list with no tasks array loads as an empty list, not null.
        return new FocusTaskList
        {
            Tasks = data.Tasks?.Select(t => new FocusTask
            {
                Id = t.Id,
                Description = t.Description,
                Expertise = t.Expertise,
                Status = Enum.TryParse<FocusTaskStatus>(t.Status, true, out var ts) ? ts : FocusTaskStatus.Available,
                ClaimedBy = t.ClaimedBy,
                ClaimedAt = t.ClaimedAt,
                CompletedAt = t.CompletedAt,
                Phase = t.Phase,
                DependsOn = t.DependsOn
            }).ToList() ?? [],
            CreatedAt = data.CreatedAt
        };
    }

    private static Domain.Aggregates.FocusItem MapFromFocusItemData(FocusItem data)
    {
        return new Domain.Aggregates.FocusItem
        {
            Key = data.Key,
            Type = Enum.TryParse<FocusItemType>(data.Type, true, out var t) ? t : FocusItemType.Context,
            Content = data.Content ?? string.Empty,
            Tags = data.Tags,
            Distance = data.Distance,
            CreatedAt = data.CreatedAt,
            UpdatedAt = data.UpdatedAt,
            TtlSeconds = data.Ttl,
            ExpType = !string.IsNullOrEmpty(data.ExpType) && Enum.TryParse<FocusExperienceType>(data.ExpType, true, out var e) ? e : null,
            ParentIds = data.ParentIds,
            ChildIds = data.ChildIds,
            DatabaseId = data.DatabaseId
        };
    }

    /// <summary>
    /// Null input reaches the default arm and loads as Active.
    /// </summary>
    private static FocusStatus ParseStatus(string? status) =>
        status?.ToLowerInvariant() switch
        {
            "active" => FocusStatus.Active,
            "dormant" => FocusStatus.Dormant,
            "processed" => FocusStatus.Processed,
            "dismissed" => FocusStatus.Dismissed,
            _ => FocusStatus.Active
        };

    private static FocusMode ParseMode(string? mode) =>
        mode switch
        {
            "Staging" => FocusMode.Staging,
            "Exploring" => FocusMode.Exploring,
            "AwaitingDecision" => FocusMode.AwaitingDecision,
            "Committed" => FocusMode.Committed,
            _ => Enum.TryParse<FocusMode>(mode, true, out var m) ? m : FocusMode.Staging
        };
}
