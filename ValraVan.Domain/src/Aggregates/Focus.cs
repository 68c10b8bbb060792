/*
 * Keeps one focus as an event-sourced aggregate. Each command method checks current state, then
 * raises a domain event, and the Apply switch turns each event into the actual state change. The
 * one exception is SetFocusVector, which writes state directly. FromEvents feeds a stored event
 * list back through LoadFromHistory, while FromSnapshot sets every field directly and restores the
 * version. Items move between Items and StashedItems on evict and refocus. Cursors are kept per
 * agent id and replaced as whole records, and the task list tracks claims, completions and phase
 * barriers. A memory view holds at most MaxMaterializedMemories entries, while MemoryCount keeps
 * the lifetime total.
 */
using ValraVan.Domain.Events;
using ValraVan.SharedKernel;

namespace ValraVan.Domain.Aggregates;

/// <summary>
/// Focus aggregate root - represents an attention window on intent.
/// Focus absorbs intent and acquires meaning through its items.
/// Unified with TTLs - there is no separate resource storage.
/// Aggregate boundary: A Focus is the aggregate root; Objective is just another item type within it.
/// </summary>
public class Focus : AggregateRoot
{
    /// <summary>Hard cap on per-aggregate memory materialization. Beyond this, oldest entries are trimmed.</summary>
    public const int MaxMaterializedMemories = 200;

    // ===== Core State =====
    public string FocusKey { get; private set; } = string.Empty; // Logic id
    /// <summary>
    /// Set on creation, and replaced by a task-list event only when that event carries non-empty
    /// text.
    /// </summary>
    public string FocusText { get; private set; } = string.Empty;
    /// <summary>
    /// Active after creation, Processed after a commit and Dismissed after a dismissal; no other
    /// event in Apply changes it.
    /// </summary>
    public FocusStatus Status { get; private set; }
    /// <summary>
    /// Starts at Staging. Staging and ChangeMode set it through a mode event, Preserve sets
    /// AwaitingDecision, Resume sets Exploring and Commit sets Committed.
    /// </summary>
    public FocusMode Mode { get; private set; }
    public string AgentId { get; private set; } = string.Empty;
    public string? TenantId { get; private set; }

    // ===== Collections =====
    public List<FocusItem> Items { get; private set; } = new(); // Caches and Memories
    /// <summary>
    /// Holds items moved out of Items by eviction, each stamped with its EvictedAt time, until a
    /// refocus moves it back.
    /// </summary>
    public List<FocusItem> StashedItems { get; private set; } = new(); // Evicted items
    /// <summary>
    /// Inclusive upper bound used by GetRelevantItems, so an item at exactly the threshold still
    /// counts as relevant.
    /// </summary>
    public double DistanceThreshold { get; private set; } = 0.5;
    /// <summary>
    /// Keyed by agent id, so an agent has at most one cursor; every cursor event replaces the entry
    /// with a new record rather than editing it.
    /// </summary>
    public Dictionary<string, FocusCursor> Cursors { get; private set; } = new();

    // ===== Scene-Setting and Task-List =====
    public string SceneSetterId { get; private set; } = string.Empty;
    public float[]? FocusVector { get; private set; }  // Embedding for vector space retrieval
    /// <summary>
    /// Stays null until the first task-list event; ClaimTask and CompleteTask throw while it is
    /// null.
    /// </summary>
    public FocusTaskList? TaskList { get; private set; }

    // ===== Temporary Leader (Leader Preservation) =====
    public string? TempLeaderId { get; private set; }
    /// <summary>
    /// Taken from the election event's OccurredAt and cleared again by a resume.
    /// </summary>
    public DateTime? ElectionTimestamp { get; private set; }
    /// <summary>
    /// Written by a preserve event and cleared by a resume.
    /// </summary>
    public string? HandoffSummary { get; private set; }

    // ===== Quorum =====
    public string? QuorumStatus { get; private set; }

    // ===== Snapshot / Commit =====
    public string? ParentSnapshotId { get; private set; }
    /// <summary>
    /// Copied from the committed snapshot, together with CommittedBy and DigestSummary.
    /// </summary>
    public DateTime? CommittedAt { get; private set; }
    public string? CommittedBy { get; private set; }
    /// <summary>
    /// No event sets this; within this class only FromSnapshot writes it.
    /// </summary>
    public string? SnapshotId { get; private set; }
    public string? DigestSummary { get; private set; }

    // ===== Memory Layer =====
    /// <summary>
    /// Bounded materialized memory view. Capped at <see cref="MaxMaterializedMemories"/>;
    /// trimmed on append. For aggregates with longer official history (template stage),
    /// the bulk of memories lives on the dedicated MemoryAggregate.
    /// </summary>
    public IReadOnlyList<FocusMemory> Memories => _memories;
    /// <summary>
    /// Kept in insertion order, so index 0 is always the oldest entry still materialized and is the
    /// one trimmed first.
    /// </summary>
    private List<FocusMemory> _memories = new();

    /// <summary>
    /// Total count of memory items appended over the aggregate's lifetime. Useful for
    /// signaling truncation: when MemoryCount > MaxMaterializedMemories, callers should
    /// route to MemoryAggregate to retrieve the full history.
    /// </summary>
    public int MemoryCount { get; private set; }

    /// <summary>
    /// Append a memory item to this aggregate. Idempotent on EntryId.
    /// </summary>
    public void AppendMemory(
        string entryId,
        string? content,
        string? category,
        string? producedBy,
        DateTime createdAt,
        IReadOnlyDictionary<string, string>? metadata = null)
    {
        // No duplicate check happens here. Apply replaces an entry with the same id in place and
        // does not count it again. The event falls back to Id as its key when FocusKey is still
        // empty.
        RaiseEvent(new FocusMemoryAppendedEvent
        {
            AggregateId = Id,
            FocusKey = string.IsNullOrEmpty(FocusKey) ? Id : FocusKey,
            EntryId = entryId,
            Content = content,
            Category = category,
            ProducedBy = producedBy,
            CreatedAt = createdAt,
            Metadata = metadata
        });
    }

    /// <summary>
    /// Remove a memory by ID. Removing a non-existent entry leaves the materialized view unchanged.
    /// </summary>
    public void RemoveMemory(string entryId)
    {
        // Raised even for an unknown id. Apply leaves the list unchanged in that case, but still
        // lowers MemoryCount by one, never below zero.
        RaiseEvent(new FocusMemoryRemovedEvent
        {
            AggregateId = Id,
            FocusKey = string.IsNullOrEmpty(FocusKey) ? Id : FocusKey,
            EntryId = entryId,
            RemovedAt = DateTime.UtcNow
        });
    }

    // ===== Factory Methods =====

    /// <summary>
    /// Create a new Focus
    /// </summary>
    public static Focus Create(string focusKey, string focusText, string agentId, string? tenantId = null)
    {
        // The focus key doubles as the aggregate Id and as the event's FocusId, so a focus created
        // here has Id equal to FocusKey.
        var focus = new Focus { Id = focusKey };
        focus.RaiseEvent(new FocusCreatedEvent
        {
            FocusId = focusKey,
            FocusKey = focusKey,
            FocusText = focusText,
            AgentId = agentId,
            TenantId = tenantId
        });
        return focus;
    }

    /// <summary>
    /// Reconstruct from event history
    /// </summary>
    public static Focus FromEvents(string id, IEnumerable<IDomainEvent> events)
    {
        // Reuses the sequence when it is already an indexable list; otherwise it is materialized
        // once, so the count check, the index and the replay do not enumerate it several times.
        var eventsList = events as IReadOnlyList<IDomainEvent> ?? events.ToList();
        var focus = new Focus { Id = id };

        // Set CreatedAt before applying events - it should come from the history 
        // if we follow a convention where the initial state is at the beginning
        if (eventsList.Count > 0)
        {
            // The first event's time becomes the creation time; for example, a history starting
            // with a creation event at 09:00 gives CreatedAt 09:00, whatever later events say.
            focus.CreatedAt = eventsList[0].OccurredAt;
        }
        else
        {
            // An empty history has no time to borrow, so the load time is used.
            focus.CreatedAt = DateTime.UtcNow;
        }

        // The stored events are replayed only after Id and CreatedAt are set, so anything derived
        // from CreatedAt during the replay sees the right value.
        focus.LoadFromHistory(eventsList);
        return focus;
    }

    /// <summary>
    /// Reconstruct from snapshot
    /// </summary>
    public static Focus FromSnapshot(
        string id, string focusKey, string focusText,
        FocusStatus status, FocusMode mode,
        string sceneSetterId, FocusTaskList? taskList,
        List<FocusItem> items,
        Dictionary<string, FocusCursor> cursors,
        string? tempLeaderId, DateTime? electionTimestamp, string? handoffSummary,
        string? quorumStatus, string? parentSnapshotId,
        DateTime? committedAt, string? committedBy,
        string? snapshotId, string? digestSummary,
        float[]? focusVector, long snapshotVersion,
        List<FocusMemory>? memories = null, int memoryCount = 0, string? tenantId = null,
        string? agentId = null, DateTime? createdAt = null)
    {
        // Every field is assigned directly from the stored values; no events are raised or
        // applied, so the version comes only from snapshotVersion.
        var focus = new Focus
        {
            Id = id,
            FocusKey = focusKey
        };
        // A null memory list becomes an empty one. memoryCount is restored separately, so a
        // lifetime total above the materialized count survives the load.
        focus._memories = memories ?? new List<FocusMemory>();
        focus.MemoryCount = memoryCount;
        focus.FocusText = focusText ?? string.Empty;
        focus.TenantId = tenantId;
        focus.AgentId = agentId ?? string.Empty;
        // A snapshot written without a creation time keeps the load time.
        focus.CreatedAt = createdAt ?? focus.CreatedAt;
        focus.Status = status;
        focus.Mode = mode;
        focus.SceneSetterId = sceneSetterId;
        focus.TaskList = taskList;
        // The passed lists and dictionary are held by reference, so the caller's later changes to
        // them show up in this aggregate.
        focus.Items = items;
        focus.Cursors = cursors;
        focus.TempLeaderId = tempLeaderId;
        focus.ElectionTimestamp = electionTimestamp;
        focus.HandoffSummary = handoffSummary;
        focus.QuorumStatus = quorumStatus;
        focus.ParentSnapshotId = parentSnapshotId;
        focus.CommittedAt = committedAt;
        focus.CommittedBy = committedBy;
        focus.SnapshotId = snapshotId;
        focus.DigestSummary = digestSummary;
        focus.FocusVector = focusVector;
        // The version is restored last, once all state is in place, so events raised after this
        // load continue from the snapshot's version.
        focus.SetVersionFromSnapshot(snapshotVersion);
        return focus;
    }

    // ===== Business Methods =====

    /// <summary>
    /// Stage the focus with task list
    /// </summary>
    public void Stage(string focusText, string sceneSetterId, List<FocusTaskSnapshot> tasks)
    {
        // Raise mode change event
        var previousMode = Mode;
        // The mode event is raised before the task-list event, so the focus is already in
        // Exploring when its tasks arrive, whatever mode it had before.
        RaiseEvent(new FocusModeChangedEvent
        {
            FocusId = Id,
            FocusKey = FocusKey,
            PreviousMode = previousMode,
            NewMode = FocusMode.Exploring,
            Reason = "Staged for exploration"
        });
        // The scene setter and the staged text travel on the task-list event, so replay rebuilds
        // them. An empty focusText keeps the current text.
        RaiseEvent(new FocusTaskListCreatedEvent
        {
            FocusId = Id,
            FocusKey = FocusKey,
            Tasks = tasks,
            SceneSetterId = sceneSetterId,
            FocusText = focusText
        });
    }

    /// <summary>
    /// Change the operational mode
    /// </summary>
    public void ChangeMode(FocusMode newMode, string? reason = null)
    {
        // Nothing is checked; asking for the current mode still raises an event that records the
        // same value as both previous and new mode.
        var previousMode = Mode;
        RaiseEvent(new FocusModeChangedEvent
        {
            FocusId = Id,
            FocusKey = FocusKey,
            PreviousMode = previousMode,
            NewMode = newMode,
            Reason = reason
        });
    }

    /// <summary>
    /// Add an Item to the focus
    /// </summary>
    public void AddItem(string itemKey, FocusItemType itemType, string content,
        string? tags = null, string? category = null, int? ttlSeconds = null,
        double distance = 0.0, List<string>? parentIds = null,
        FocusExperienceType? expType = null)
    {
        // An existing key turns the call into an update: only content, tags and distance change,
        // and the given type, category, TTL, parents and experience type are ignored.
        var existingItem = Items.FirstOrDefault(i => i.Key == itemKey);
        if (existingItem != null)
        {
            // Update existing item
            UpdateItem(itemKey, content, tags, distance);
            // Returning here stops a second item with the same key from being added.
            return;
        }

        // Apply stamps both CreatedAt and UpdatedAt from this event's OccurredAt.
        RaiseEvent(new FocusItemAddedEvent
        {
            FocusId = Id,
            ItemKey = itemKey,
            ItemType = itemType,
            Content = content,
            Tags = tags,
            Category = category,
            TtlSeconds = ttlSeconds,
            Distance = distance,
            ParentIds = parentIds,
            ExpType = expType
        });
    }

    /// <summary>
    /// Update an existing item
    /// </summary>
    public void UpdateItem(string itemKey, string content, string? tags, double distance)
    {
        // Only live items can be updated; an item sitting in StashedItems is not found here, so no
        // event is raised for it.
        var index = Items.FindIndex(i => i.Key == itemKey);
        if (index < 0) return;

        RaiseEvent(new FocusItemUpdatedEvent
        {
            FocusId = Id,
            ItemKey = itemKey,
            Content = content,
            Tags = tags,
            Distance = distance
        });
    }

    /// <summary>
    /// Evict an item
    /// </summary>
    public void EvictItem(string itemKey)
    {
        // An unknown key, or one already stashed, raises no event; eviction moves the item rather
        // than deleting it.
        var index = Items.FindIndex(i => i.Key == itemKey);
        if (index < 0) return;

        RaiseEvent(new FocusItemEvictedEvent
        {
            FocusId = Id,
            ItemKey = itemKey,
            EvictedAt = DateTime.UtcNow
        });
    }

    /// <summary>
    /// Refocus a stashed item
    /// </summary>
    public void RefocusItem(string itemKey)
    {
        // Only stashed items can be refocused; a key still in Items or never added is ignored.
        var index = StashedItems.FindIndex(i => i.Key == itemKey);
        if (index < 0) return;

        RaiseEvent(new FocusItemRefocusedEvent
        {
            FocusId = Id,
            ItemKey = itemKey
        });
    }

    /// <summary>
    /// Add or reconfigure a cursor on the focus.
    /// Called by both AI agents and human guides.
    /// For re-work, the same agentId can call this again with a new instruction
    /// to reset the cursor (clears findings, resets to Active).
    /// </summary>
    public void JoinCursor(
        string agentId,
        ModelTier modelTier,
        string? expertise = null,
        string driverType = "manual",
        string? providerId = null,
        string? instruction = null,
        int maxToolCalls = 50,
        int timeoutMs = 300_000,
        List<string>? toolAllowlist = null,
        string? triggeredBy = null)
    {
        // Apply builds a brand-new cursor for this agent id. Any earlier cursor's findings,
        // boundary markers, claimed tasks and dispatch count are dropped, and fields not set here
        // take FocusCursor's defaults.
        RaiseEvent(new CursorCreatedEvent
        {
            FocusId = Id,
            FocusKey = FocusKey,
            AgentId = agentId,
            ModelTier = modelTier,
            Expertise = expertise,
            DriverType = driverType,
            ProviderId = providerId,
            Instruction = instruction,
            MaxToolCalls = maxToolCalls,
            TimeoutMs = timeoutMs,
            ToolAllowlist = toolAllowlist,
            TriggeredBy = triggeredBy
        });
    }

    /// <summary>
    /// Claim a task in the focus task list
    /// </summary>
    public void ClaimTask(string taskId, string agentId)
    {
        // Claiming needs a task list, so this fails before the focus has been staged or had tasks
        // added.
        if (TaskList == null)
            throw new InvalidOperationException("No task list exists on this focus.");

        var task = TaskList.Tasks.FirstOrDefault(t => t.Id == taskId)
            ?? throw new InvalidOperationException($"Task '{taskId}' does not exist.");

        // Only Pending tasks can be claimed, so a second claim on the same task fails.
        if (task.Status != FocusTaskStatus.Pending)
            throw new InvalidOperationException($"Task '{taskId}' is already {task.Status}.");

        // Check dependencies
        if (task.DependsOn != null && task.DependsOn.Count > 0)
        {
            foreach (var depId in task.DependsOn)
            {
                // A dependency that does not exist counts as not completed. For example, if B
                // depends on A and A is only Claimed, claiming B throws.
                var dep = TaskList.Tasks.FirstOrDefault(t => t.Id == depId);
                if (dep == null || dep.Status != FocusTaskStatus.Completed)
                    throw new InvalidOperationException(
                        $"Task '{taskId}' depends on '{depId}' which is not completed.");
            }
        }

        // Apply marks the task Claimed and, when this agent has a cursor, also adds the task id to
        // that cursor's ClaimedTasks.
        RaiseEvent(new FocusTaskClaimedEvent
        {
            FocusId = Id,
            FocusKey = FocusKey,
            TaskId = taskId,
            AgentId = agentId
        });
    }

    /// <summary>
    /// Complete a task. When all tasks at a phase are completed, raises
    /// a PhaseCompletedEvent to signal phase-barrier crossing.
    /// </summary>
    public void CompleteTask(string taskId, string agentId)
    {
        // Unlike ClaimTask, no status check is made, so a Pending or already-completed task can
        // also be completed.
        if (TaskList == null)
            throw new InvalidOperationException("No task list exists on this focus.");

        // The task is read before the event is raised. Apply replaces list entries with new
        // records, so this copy still holds the task's earlier status.
        var task = TaskList.Tasks.FirstOrDefault(t => t.Id == taskId)
            ?? throw new InvalidOperationException($"Task '{taskId}' does not exist.");

        // The completion is recorded before the phase check, so the check below looks at the task
        // list as it stands after this completion.
        RaiseEvent(new FocusTaskCompletedEvent
        {
            FocusId = Id,
            FocusKey = FocusKey,
            TaskId = taskId,
            AgentId = agentId
        });

        // Check if the completed task's phase is fully done
        var taskPhase = task.Phase ?? 1;
        // A task without a phase counts as phase 1. The barrier event is raised only if this task
        // was not already completed and every other task in its phase is. For example, with
        // phase-2 tasks X already completed and Y claimed, completing Y raises PhaseCompletedEvent
        // with TaskCount 2, while completing Y a second time raises nothing.
        var phaseTasks = TaskList.Tasks.Where(t => t.Phase.GetValueOrDefault(1) == taskPhase).ToList();

        // All tasks at this phase are now completed
        if (task.Status != FocusTaskStatus.Completed
            && phaseTasks.All(t => t.Id == taskId || t.Status == FocusTaskStatus.Completed))
        {
            // Findings are summed over every cursor on the focus, not only over those that worked
            // on this phase.
            var findingsCount = Cursors.Values.Sum(c => c.Findings.Count);
            RaiseEvent(new PhaseCompletedEvent
            {
                FocusId = Id,
                FocusKey = FocusKey,
                Phase = taskPhase,
                TaskCount = phaseTasks.Count,
                FindingsCount = findingsCount
            });
        }
    }

    /// <summary>
    /// Submit a cursor finding
    /// </summary>
    public void AddFinding(string agentId, string findingId, string content)
    {
        // Apply attaches the finding to the agent's own cursor; if that agent has no cursor, the
        // event changes nothing.
        RaiseEvent(new CursorFindingAddedEvent
        {
            FocusId = Id,
            FocusKey = FocusKey,
            AgentId = agentId,
            FindingId = findingId,
            Content = content
        });
    }

    /// <summary>
    /// Cast a vote on a cursor finding
    /// </summary>
    public void CastVote(string votingAgentId, string findingId, string findingOwnerAgentId, int voteType)
    {
        // The vote changes the finding on the owner's cursor, not on the voter's. voteType is
        // added to VoteScore as given, so votes of 1 and then -1 on one finding net to 0.
        RaiseEvent(new CursorVoteCastEvent
        {
            FocusId = Id,
            FocusKey = FocusKey,
            VotingAgentId = votingAgentId,
            FindingId = findingId,
            FindingOwnerAgentId = findingOwnerAgentId,
            VoteType = voteType
        });
    }

    /// <summary>
    /// Mark a scan boundary for a cursor
    /// </summary>
    public void MarkBoundary(string agentId, string area, BoundaryStatus status)
    {
        // Each call appends a new marker, so marking the same area twice keeps both markers.
        RaiseEvent(new CursorBoundaryMarkedEvent
        {
            FocusId = Id,
            FocusKey = FocusKey,
            AgentId = agentId,
            Area = area,
            BoundaryStatus = status
        });
    }

    /// <summary>
    /// Complete a cursor (archive it and record deep telemetry)
    /// </summary>
    public void CompleteCursor(string agentId, string status, string? synthesis = null, string? error = null,
                                int toolCallCount = 0, int tokensUsed = 0, int findingsProduced = 0, long durationMs = 0,
                                string? otelTraceId = null, string? otelSpanId = null)
    {
        // Apply sets the cursor to Archived and stores the tool-call count, tokens, synthesis and
        // error. The findings produced, duration and trace ids travel only on the event.
        RaiseEvent(new AgentRunCompletedEvent
        {
            FocusId = Id,
            AgentId = agentId,
            Status = status,
            Synthesis = synthesis,
            Error = error,
            ToolCallCount = toolCallCount,
            TokensUsed = tokensUsed,
            FindingsProduced = findingsProduced,
            DurationMs = durationMs,
            OtelTraceId = otelTraceId,
            OtelSpanId = otelSpanId
        });
    }

    /// <summary>
    /// Re-run a cursor — resets it to Active, clearing its findings, boundary markers
    /// and run telemetry, and counts another dispatch.
    /// </summary>
    public void ResetCursor(string agentId, string instruction, string providerId, string modelTier,
                             string? triggeredBy = null, string? otelTraceId = null, string? otelSpanId = null)
    {
        // Apply puts the cursor back to Active with empty findings, markers and telemetry, and
        // raises DispatchCount by one. Its claimed tasks and model tier are left as they were. An
        // agent without a cursor is ignored.
        RaiseEvent(new AgentRunStartedEvent
        {
            FocusId = Id,
            AgentId = agentId,
            Instruction = instruction,
            ProviderId = providerId,
            ModelTier = modelTier,
            TriggeredBy = triggeredBy,
            OtelTraceId = otelTraceId,
            OtelSpanId = otelSpanId
        });
    }

    /// <summary>
    /// Commit the focus
    /// </summary>
    public void Commit(string committedBy, string synthesis)
    {
        // One timestamp is used for both the snapshot and the duration, so the two always agree.
        var committedAt = DateTime.UtcNow;
        var finalItems = Items.Select(i => i.ToSnapshot()).ToList();

        // Counts and the average are taken from live Items only, not from stashed ones. The
        // average is 0.0 for an empty list, and distances 0.2 and 0.4 give 0.3.
        var stats = new FocusStats
        {
            TotalItems = Items.Count,
            CacheItems = Items.Count(i => i.Type == FocusItemType.Cache),
            MemoryItems = Items.Count(i => i.Type == FocusItemType.Memory),
            ExperienceItems = Items.Count(i => i.Type == FocusItemType.Experience),
            VectorItems = Items.Count(i => i.Type == FocusItemType.Vector),
            AverageDistance = Items.Count > 0 ? Items.Average(i => i.Distance) : 0.0,
            FocusDuration = committedAt - CreatedAt
        };

        // The committer is stored as the snapshot's AgentId, and Apply reads CommittedBy back from
        // that field. The synthesis becomes the DigestSummary.
        RaiseEvent(new FocusCommittedEvent
        {
            FocusId = Id,
            FocusKey = FocusKey,
            Snapshot = new FocusSnapshot
            {
                FocusKey = FocusKey,
                FocusText = FocusText,
                Items = finalItems,
                DigestSummary = synthesis,
                CommittedAt = committedAt,
                AgentId = committedBy,
                TenantId = TenantId,
                Stats = stats
            }
        });
    }

    /// <summary>
    /// Dismiss the focus
    /// </summary>
    public void Dismiss(string? reason = null)
    {
        // A null reason is sent as an empty string. Apply changes only Status, so Mode stays
        // whatever it was.
        RaiseEvent(new FocusDismissedEvent
        {
            FocusId = Id,
            FocusKey = FocusKey,
            Reason = reason ?? string.Empty
        });
    }

    /// <summary>
    /// Preserve the focus for handoff to another agent. Keeps full state intact.
    /// </summary>
    public void Preserve(string tempLeaderId, string handoffSummary)
    {
        // Apply stores the handoff summary and switches to AwaitingDecision. The temporary leader
        // named here is not stored; only ElectLeader sets TempLeaderId.
        RaiseEvent(new FocusPreservedEvent
        {
            FocusId = Id,
            FocusKey = FocusKey,
            TempLeaderId = tempLeaderId,
            HandoffSummary = handoffSummary
        });
    }

    /// <summary>
    /// Elect a temporary leader from the cursor pool. Called after Preserve
    /// to transfer leadership or trigger election on timeout.
    /// </summary>
    public void ElectLeader(string tempLeaderId, string leaderTier, string reason)
    {
        // Apply records the leader id and the event time. The tier and reason travel only on the
        // event.
        RaiseEvent(new FocusElectionTriggeredEvent
        {
            FocusId = Id,
            FocusKey = FocusKey,
            TempLeaderId = tempLeaderId,
            TempLeaderTier = leaderTier,
            Reason = reason
        });
    }

    /// <summary>
    /// Resume a preserved focus. Only the aggregate root can do this.
    /// </summary>
    public void Resume(string agentId)
    {
        // No check is made that the focus was preserved. Apply always clears the leader, election
        // time and handoff summary, and returns to Exploring.
        RaiseEvent(new FocusResumedEvent
        {
            FocusId = Id,
            FocusKey = FocusKey,
            AgentId = agentId
        });
    }

    /// <summary>
    /// Add tasks to an existing task list. Called by the runtime after step 5 (VectorSpaceRetrieval)
    /// discovers vector seeds that need domain tasks so cursors can be spawned.
    /// </summary>
    public void AddTasks(List<FocusTaskSnapshot> tasks)
    {
        // An empty list raises nothing. The event carries no scene setter or text, so Apply keeps
        // the current ones and appends these tasks as Pending.
        if (tasks.Count == 0) return;
        RaiseEvent(new FocusTaskListCreatedEvent
        {
            FocusId = Id,
            FocusKey = FocusKey,
            Tasks = tasks
        });
    }

    /// <summary>
    /// Attach an experience to another focus, making it visible there
    /// </summary>
    public void AttachExperienceToFocus(string experienceKey, string targetFocusKey)
    {
        // Only an item of Experience type can be attached; any other type, or an unknown key, is
        // ignored.
        var experience = Items.FindIndex(i => i.Key == experienceKey && i.Type == FocusItemType.Experience);
        if (experience < 0) return;

        var attached = Items[experience].AttachedFocuses ?? new List<string>();
        // Attaching the same target twice raises only one event, so the target appears once in the
        // list.
        if (attached.Contains(targetFocusKey)) return;

        RaiseEvent(new ExperienceAttachedToFocusEvent
        {
            FocusId = Id,
            ExperienceKey = experienceKey,
            TargetFocusKey = targetFocusKey
        });
    }

    /// <summary>
    /// Detach an experience from a focus
    /// </summary>
    public void DetachExperienceFromFocus(string experienceKey, string targetFocusKey)
    {
        // No type check is made here, and the event is raised even when the target is not in the
        // list; Apply then leaves the list's contents unchanged.
        var experience = Items.FindIndex(i => i.Key == experienceKey);
        if (experience < 0 || Items[experience].AttachedFocuses == null) return;

        RaiseEvent(new ExperienceDetachedFromFocusEvent
        {
            FocusId = Id,
            ExperienceKey = experienceKey,
            TargetFocusKey = targetFocusKey
        });
    }

    /// <summary>
    /// Set the focus vector (embedding) for vector space retrieval
    /// </summary>
    public void SetFocusVector(float[] vector)
    {
        // This writes state without raising an event, so no Apply case sets the vector;
        // FromSnapshot is the other place it is set.
        FocusVector = vector;
        MarkAsUpdated();
    }

    // ===== Query Methods =====

    /// <summary>
    /// Get all active (non-expired) items
    /// </summary>
    public IEnumerable<FocusItem> GetActiveItems()
    {
        // The time is fixed when the method is called, and results come back in ascending distance
        // order, closest first.
        var now = DateTime.UtcNow;
        return Items.Where(i => !i.IsExpired(now))
                    .OrderBy(i => i.Distance);
    }

    /// <summary>
    /// Get experiences
    /// </summary>
    public IEnumerable<FocusItem> GetExperiences()
    {
        // No expiry filter is applied, so expired experiences are returned too.
        return Items.Where(i => i.Type == FocusItemType.Experience);
    }

    /// <summary>
    /// Get relevant items within distance threshold
    /// </summary>
    public IEnumerable<FocusItem> GetRelevantItems()
    {
        // Builds on the active, distance-ordered items, so expired items are excluded even when
        // they are close.
        return GetActiveItems().Where(i => i.Distance <= DistanceThreshold);
    }

    // ===== Event Application =====

    protected override void Apply(IDomainEvent domainEvent)
    {
        // An event type with no case here falls through and leaves the state unchanged.
        switch (domainEvent)
        {
            case FocusCreatedEvent e:
                // A new focus always starts Active and in Staging mode.
                FocusKey = e.FocusKey;
                FocusText = e.FocusText;
                AgentId = e.AgentId;
                TenantId = e.TenantId;
                Status = FocusStatus.Active;
                Mode = FocusMode.Staging;
                break;
            case FocusModeChangedEvent e:
                Mode = e.NewMode;
                break;
            case FocusTaskListCreatedEvent e:
                // Only staging sets these; AddTasks leaves both null.
                if (e.SceneSetterId is not null) SceneSetterId = e.SceneSetterId;
                // Empty or null text keeps the current FocusText, which is why AddTasks cannot
                // blank it.
                if (!string.IsNullOrEmpty(e.FocusText)) FocusText = e.FocusText;
                // Each incoming task starts Pending, whatever status its snapshot had; claims and
                // completions are not carried over.
                var incoming = e.Tasks.Select(t => new FocusTask
                {
                    Id = t.Id,
                    Description = t.Description,
                    Expertise = t.Expertise,
                    Phase = t.Phase,
                    Status = FocusTaskStatus.Pending
                }).ToList();

                // Appending builds a new task list through with, so it keeps the original list's
                // CreatedAt.
                if (TaskList != null)
                {
                    // Append new tasks to existing task list
                    TaskList = TaskList with
                    {
                        Tasks = TaskList.Tasks.Concat(incoming).ToList()
                    };
                }
                else
                {
                    // The first task-list event sets the list's creation time to that event's
                    // time.
                    TaskList = new FocusTaskList
                    {
                        Tasks = incoming,
                        CreatedAt = e.OccurredAt
                    };
                }
                break;
            case FocusTaskClaimedEvent e:
                if (TaskList != null)
                {
                    // An unknown task id leaves the list untouched, but the cursor below can still
                    // record it.
                    var idx = TaskList.Tasks.FindIndex(t => t.Id == e.TaskId);
                    if (idx >= 0)
                    {
                        TaskList.Tasks[idx] = TaskList.Tasks[idx] with
                        {
                            Status = FocusTaskStatus.Claimed,
                            ClaimedBy = e.AgentId,
                            ClaimedAt = e.OccurredAt
                        };
                    }
                }
                // Track task on cursor too
                if (Cursors.TryGetValue(e.AgentId, out var cursor))
                {
                    // A new list is built so the earlier cursor record's ClaimedTasks is not
                    // changed.
                    var updated = new List<string>(cursor.ClaimedTasks) { e.TaskId };
                    Cursors[e.AgentId] = cursor with { ClaimedTasks = updated };
                }
                break;
            case FocusTaskCompletedEvent e:
                if (TaskList != null)
                {
                    // The claim fields are left in place, so a completed task still shows who
                    // claimed it and when.
                    var idx = TaskList.Tasks.FindIndex(t => t.Id == e.TaskId);
                    if (idx >= 0)
                    {
                        TaskList.Tasks[idx] = TaskList.Tasks[idx] with
                        {
                            Status = FocusTaskStatus.Completed,
                            CompletedAt = e.OccurredAt
                        };
                    }
                }
                break;
            case PhaseCompletedEvent:
                // No aggregate state change — this is a notification event
                break;
            // Key uniqueness is checked by AddItem before the event is raised, not here.
            case FocusItemAddedEvent e:
                Items.Add(new FocusItem
                {
                    Key = e.ItemKey,
                    Type = e.ItemType,
                    Content = e.Content,
                    Tags = e.Tags,
                    Category = e.Category,
                    TtlSeconds = e.TtlSeconds,
                    Distance = e.Distance,
                    ParentIds = e.ParentIds,
                    ExpType = e.ExpType,
                    CreatedAt = e.OccurredAt,
                    UpdatedAt = e.OccurredAt
                });
                break;
            case FocusItemUpdatedEvent e:
                var updateIndex = Items.FindIndex(i => i.Key == e.ItemKey);
                if (updateIndex >= 0)
                {
                    // The item record is replaced, and the event time becomes its new update time.
                    Items[updateIndex] = Items[updateIndex].WithContentUpdate(
                        e.Content, e.Tags, e.Distance, e.OccurredAt);
                }
                break;
            case FocusItemEvictedEvent e:
                var evictIndex = Items.FindIndex(i => i.Key == e.ItemKey);
                if (evictIndex >= 0)
                {
                    // Adding to the stash before removing from Items means both steps use the same
                    // looked-up item.
                    StashedItems.Add(Items[evictIndex].WithEvictedAt(e.EvictedAt));
                    Items.RemoveAt(evictIndex);
                }
                break;
            case FocusItemRefocusedEvent e:
                var refocusIndex = StashedItems.FindIndex(i => i.Key == e.ItemKey);
                if (refocusIndex >= 0)
                {
                    // The item goes back to the end of Items with EvictedAt cleared, so its
                    // position in Items can differ from before.
                    Items.Add(StashedItems[refocusIndex].WithEvictedAt(null));
                    StashedItems.RemoveAt(refocusIndex);
                }
                break;
            case ExperienceAttachedToFocusEvent e:
                var attachIndex = Items.FindIndex(i => i.Key == e.ExperienceKey);
                if (attachIndex >= 0)
                {
                    // The existing list is copied before the target is added, so the earlier item
                    // record keeps its list unchanged.
                    var attachedFoci = new List<string>(Items[attachIndex].AttachedFocuses ?? new List<string>()) { e.TargetFocusKey };
                    Items[attachIndex] = Items[attachIndex].WithAttachedFocuses(attachedFoci);
                }
                break;
            case ExperienceDetachedFromFocusEvent e:
                var detachIndex = Items.FindIndex(i => i.Key == e.ExperienceKey);
                if (detachIndex >= 0)
                {
                    var foci = Items[detachIndex].AttachedFocuses;
                    var updatedFoci = foci?.Where(f => f != e.TargetFocusKey).ToList();
                    // Removing the last target stores null instead of an empty list, so
                    // DetachExperienceFromFocus then ignores further detaches for that item.
                    Items[detachIndex] = Items[detachIndex].WithAttachedFocuses(updatedFoci?.Count > 0 ? updatedFoci : null);
                }
                break;
            case CursorCreatedEvent e:
                // Assigning by agent id replaces any existing cursor outright; both the creation
                // time and the last heartbeat take this event's time.
                Cursors[e.AgentId] = new FocusCursor
                {
                    AgentId = e.AgentId,
                    ModelTier = e.ModelTier,
                    Expertise = e.Expertise,
                    CreatedAt = e.OccurredAt,
                    LastHeartbeat = e.OccurredAt,
                    Status = CursorStatus.Active,
                    DriverType = e.DriverType,
                    ProviderId = e.ProviderId,
                    Instruction = e.Instruction,
                    MaxToolCalls = e.MaxToolCalls,
                    TimeoutMs = e.TimeoutMs,
                    ToolAllowlist = e.ToolAllowlist,
                    TriggeredBy = e.TriggeredBy
                };
                break;
            case CursorFindingAddedEvent e:
                if (Cursors.TryGetValue(e.AgentId, out var findingCursor))
                {
                    // The findings are copied and the new one appended, and its creation and
                    // update times both come from the event.
                    var findings = new List<CursorFinding>(findingCursor.Findings)
                    {
                        new CursorFinding
                        {
                            Id = e.FindingId,
                            Content = e.Content,
                            CreatedAt = e.OccurredAt,
                            UpdatedAt = e.OccurredAt
                        }
                    };
                    Cursors[e.AgentId] = findingCursor with { Findings = findings };
                }
                break;
            case CursorVoteCastEvent e:
                if (Cursors.TryGetValue(e.FindingOwnerAgentId, out var ownerCursor))
                {
                    // Every finding on the owner's cursor is rebuilt, but only the one with a
                    // matching id changes. An unknown finding id leaves all of them as they were.
                    var updatedFindings = ownerCursor.Findings.Select(f =>
                        f.Id == e.FindingId
                            ? f with { VoteScore = f.VoteScore + e.VoteType, UpdatedAt = e.OccurredAt }
                            : f).ToList();
                    Cursors[e.FindingOwnerAgentId] = ownerCursor with { Findings = updatedFindings };
                }
                break;
            case CursorBoundaryMarkedEvent e:
                if (Cursors.TryGetValue(e.AgentId, out var boundaryCursor))
                {
                    // The markers are copied and the new one appended; earlier markers for the
                    // same area stay.
                    var markers = new List<BoundaryMarker>(boundaryCursor.BoundaryMarkers)
                    {
                        new BoundaryMarker
                        {
                            Area = e.Area,
                            Status = e.BoundaryStatus,
                            MarkedAt = e.OccurredAt
                        }
                    };
                    Cursors[e.AgentId] = boundaryCursor with { BoundaryMarkers = markers };
                }
                break;
            case AgentRunCompletedEvent e:
                if (Cursors.TryGetValue(e.AgentId, out var completedCursor))
                {
                    // Findings and boundary markers stay on the archived cursor; only status,
                    // counters, synthesis and error change.
                    Cursors[e.AgentId] = completedCursor with
                    {
                        Status = CursorStatus.Archived,
                        ToolCallCount = e.ToolCallCount,
                        TokensUsed = e.TokensUsed,
                        Synthesis = e.Synthesis,
                        Error = e.Error
                    };
                }
                break;
            case AgentRunStartedEvent e:
                if (Cursors.TryGetValue(e.AgentId, out var resetCursor))
                {
                    // Clears the run state: RunId, telemetry, synthesis and error. The dispatch
                    // count is taken from the record being replaced, so a cursor at 2 moves to 3.
                    Cursors[e.AgentId] = resetCursor with
                    {
                        Status = CursorStatus.Active,
                        Findings = new List<CursorFinding>(),
                        BoundaryMarkers = new List<BoundaryMarker>(),
                        LastHeartbeat = e.OccurredAt,
                        Instruction = e.Instruction,
                        ProviderId = e.ProviderId,
                        TriggeredBy = e.TriggeredBy,
                        RunId = null,
                        ToolCallCount = 0,
                        TokensUsed = 0,
                        Synthesis = null,
                        Error = null,
                        DispatchCount = resetCursor.DispatchCount + 1
                    };
                }
                break;
            case FocusCommittedEvent e:
                // Status and Mode are both set, so a committed focus shows Processed and
                // Committed.
                Status = FocusStatus.Processed;
                Mode = FocusMode.Committed;
                CommittedAt = e.Snapshot.CommittedAt;
                CommittedBy = e.Snapshot.AgentId;
                DigestSummary = e.Snapshot.DigestSummary;
                break;
            case FocusDismissedEvent:
                // Dismissal changes only Status; Mode and the other fields keep their last values.
                Status = FocusStatus.Dismissed;
                break;
            case FocusElectionTriggeredEvent e:
                // The election time comes from the event, so replaying the event restores the same
                // timestamp.
                TempLeaderId = e.TempLeaderId;
                ElectionTimestamp = e.OccurredAt;
                break;
            case FocusPreservedEvent e:
                // TempLeaderId is not touched here, so a leader from an earlier election stays set
                // until a resume.
                HandoffSummary = e.HandoffSummary;
                Mode = FocusMode.AwaitingDecision;
                break;
            case FocusResumedEvent:
                // All three handoff fields are cleared together, so a resumed focus keeps nothing
                // from the handoff.
                TempLeaderId = null;
                ElectionTimestamp = null;
                HandoffSummary = null;
                Mode = FocusMode.Exploring;
                break;
            case FocusMemoryAppendedEvent e:
                var memory = new FocusMemory
                {
                    Id = e.EntryId,
                    Content = e.Content,
                    Category = e.Category,
                    ProducedBy = e.ProducedBy,
                    CreatedAt = e.CreatedAt,
                    Metadata = e.Metadata
                };
                // A known id replaces the entry in place and keeps its position. Only a new id is
                // appended and counted.
                var memIdx = _memories.FindIndex(m => m.Id == e.EntryId);
                if (memIdx >= 0)
                    _memories[memIdx] = memory;
                else
                {
                    _memories.Add(memory);
                    // Appending the 201st entry makes the count 201, so the oldest entry is
                    // dropped and 200 remain while MemoryCount reaches 201.
                    if (_memories.Count > MaxMaterializedMemories)
                        _memories.RemoveAt(0);
                    MemoryCount++;
                }
                break;
            case FocusMemoryRemovedEvent e:
                // The lifetime count is lowered even when the id is no longer in the materialized
                // view, never going below zero.
                var removeIdx = _memories.FindIndex(m => m.Id == e.EntryId);
                if (removeIdx >= 0)
                    _memories.RemoveAt(removeIdx);
                if (MemoryCount > 0) MemoryCount--;
                break;
        }
    }
}
