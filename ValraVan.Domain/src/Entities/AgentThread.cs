using System.ComponentModel.DataAnnotations;
using ValraVan.Domain.Events;
using ValraVan.SharedKernel;

namespace ValraVan.Domain.Entities;

/// <summary>
/// AgentThread — aggregate root for an agent session.
/// Tracks file changes, prompts, tool calls, and accumulated state.
/// </summary>
public class AgentThread : AggregateRoot
{
    // ─── Identity ───

    /// <summary>Agent type (claude-code, opencode, etc.)</summary>
    public string AgentType { get; private set; } = "claude-code";

    /// <summary>Unique session ID from the agent</summary>
    public string AgentSessionId { get; private set; } = string.Empty;

    /// <summary>Owner user ID</summary>
    public string UserId { get; private set; } = string.Empty;

    /// <summary>Owner tenant ID</summary>
    public string TenantId { get; private set; } = string.Empty;

    /// <summary>Absolute project path from the agent session</summary>
    public string ProjectPath { get; private set; } = string.Empty;

    /// <summary>Thread title (auto-generated or user-provided)</summary>
    public string Title { get; private set; } = string.Empty;

    // ─── Lifecycle ───

    /// <summary>Current lifecycle status</summary>
    public ThreadStatus Status { get; private set; }

    // ─── Changes (grows over time) ───

    /// <summary>File changes and messages recorded during this thread</summary>
    public List<ThreadChange> Changes { get; private set; } = new();

    /// <summary>Number of upserts processed (used for summarization threshold)</summary>
    public int UpsertCount { get; private set; } = 0;

    /// <summary>Timestamp of the last activity (used for idle detection)</summary>
    public DateTime LastActivityAt { get; private set; } = DateTime.UtcNow;

    // ─── Summarization ───

    /// <summary>Final summary (null until summarization completes)</summary>
    public string? Summary { get; private set; }

    /// <summary>When the summarization was completed</summary>
    public DateTime? SummarizedAt { get; private set; }

    // ─── KBE Link ───

    /// <summary>IDs of KBE Experiences extracted from this thread</summary>
    public List<string> LinkedExperienceIds { get; private set; } = new();

    // ─── Configuration ───

    /// <summary>Tenant-overridable configuration</summary>
    public ThreadConfig Config { get; private set; } = new();

    /// <summary>Running stats for this thread</summary>
    public ThreadStats Stats { get; private set; } = new();

    // ─── Constructors ───

    /// <summary>Parameterless constructor, also used when rebuilding from events</summary>
    public AgentThread() { }

    /// <summary>Reconstruct a thread from its event history</summary>
    public static AgentThread FromEvents(string id, IEnumerable<IDomainEvent> events)
    {
        // Materializes the sequence once so the count check and the first-element read don't
        // enumerate a lazy source twice. CreatedAt comes from the first event; with no events it
        // falls back to now.
        var eventList = events as IReadOnlyList<IDomainEvent> ?? events.ToList();
        var thread = new AgentThread { Id = id };
        thread.CreatedAt = eventList.Count > 0 ? eventList[0].OccurredAt : DateTime.UtcNow;
        thread.LoadFromHistory(eventList);
        return thread;
    }

    // ─── Business Methods ───

    /// <summary>Create a new thread for an agent session</summary>
    public static AgentThread Create(
        string agentType,
        string agentSessionId,
        string userId,
        string tenantId,
        string projectPath,
        string? title = null)
    {
        var thread = new AgentThread();
        thread.RaiseEvent(new ThreadCreatedEvent
        {
            ThreadId = thread.Id,
            AgentType = agentType,
            AgentSessionId = agentSessionId,
            UserId = userId,
            TenantId = tenantId,
            ProjectPath = projectPath,
            Title = title ?? $"{agentType} session {DateTime.UtcNow:yyyy-MM-dd HH:mm}"
        });
        return thread;
    }

    /// <summary>Add a change to the thread</summary>
    public void AddChange(ThreadChange change)
    {
        // The new count travels in the event, and Apply assigns it instead of incrementing, so
        // replay reproduces exactly the persisted value.
        var newUpsertCount = UpsertCount + 1;
        // Stats are computed before raising so the event carries the final values; replaying then
        // assigns them rather than recounting, and history stays stable if counting rules change.
        var updatedStats = CalculateUpdatedStats(change);

        RaiseEvent(new ThreadChangeAddedEvent
        {
            ThreadId = Id,
            Change = change,
            NewUpsertCount = newUpsertCount,
            UpdatedStats = updatedStats
        });
    }

    /// <summary>Check if summarization should trigger based on config thresholds</summary>
    public bool ShouldSummarize()
    {
        // Only Active threads qualify, so a thread already Summarizing or Closed is never picked
        // again.
        if (Status != ThreadStatus.Active) return false;

        // Upsert threshold reached
        if (UpsertCount >= Config.SummarizeAfterUpserts) return true;

        // Idle timeout: no new changes for N minutes (only if we have changes)
        if ((DateTime.UtcNow - LastActivityAt).TotalMinutes >= Config.SummarizeAfterIdleMinutes
            && UpsertCount > 0)
            return true;

        return false;
    }

    /// <summary>Begin summarization — marks the thread as being processed</summary>
    public void BeginSummarize()
    {
        // Only Active can move to Summarizing; a second concurrent attempt on the same instance
        // throws instead of raising a duplicate start.
        if (Status != ThreadStatus.Active)
            throw new InvalidOperationException(
                $"Cannot begin summarization on thread {Id} in {Status} state. Must be Active.");

        RaiseEvent(new ThreadSummarizationStartedEvent { ThreadId = Id });
    }

    /// <summary>Complete summarization with the final summary</summary>
    public void CompleteSummarize(string summary)
    {
        if (Status != ThreadStatus.Summarizing)
            throw new InvalidOperationException(
                $"Cannot complete summarization on thread {Id} in {Status} state. Must be Summarizing.");

        RaiseEvent(new ThreadSummarizationCompletedEvent
        {
            ThreadId = Id,
            Summary = summary
        });
    }

    /// <summary>Cancel an in-progress summarization</summary>
    public void CancelSummarize(string reason)
    {
        // Idempotent: no-op when the thread is not Summarizing.
        if (Status != ThreadStatus.Summarizing)
            return;

        RaiseEvent(new ThreadSummarizationCancelledEvent
        {
            ThreadId = Id,
            Reason = reason
        });
    }

    /// <summary>Close the thread</summary>
    public void Close()
    {
        // Closing twice is a no-op. Closing during summarization throws so that an in-flight
        // summary can't land on an already closed thread.
        if (Status == ThreadStatus.Closed) return;
        if (Status == ThreadStatus.Summarizing)
            throw new InvalidOperationException(
                $"Cannot close thread {Id} while summarization is in progress. Complete or cancel summarization first.");

        RaiseEvent(new ThreadClosedEvent { ThreadId = Id });
    }

    /// <summary>Link an extracted experience to this thread</summary>
    public void LinkExperience(string experienceId)
    {
        // Skipping known IDs avoids emitting duplicate link events; the Apply handler also checks,
        // so duplicates already in history stay harmless on replay.
        if (LinkedExperienceIds.Contains(experienceId)) return;

        RaiseEvent(new ThreadExperienceLinkedEvent
        {
            ThreadId = Id,
            ExperienceId = experienceId
        });
    }

    // ─── Event Handlers ───

    protected override void Apply(IDomainEvent domainEvent)
    {
        switch (domainEvent)
        {
            case ThreadCreatedEvent e:
                AgentType = e.AgentType;
                AgentSessionId = e.AgentSessionId;
                UserId = e.UserId;
                TenantId = e.TenantId;
                ProjectPath = e.ProjectPath;
                Title = e.Title;
                // A created event without a Config keeps the default ThreadConfig.
                if (e.Config is not null)
                    Config = e.Config;
                Status = ThreadStatus.Active;
                // Activity time comes from the event, not the clock, so idle detection after a
                // replay matches the original timeline.
                LastActivityAt = e.OccurredAt;
                break;

            case ThreadChangeAddedEvent e:
                Changes.Add(e.Change);
                UpsertCount = e.NewUpsertCount;
                LastActivityAt = e.OccurredAt;
                Stats = e.UpdatedStats;

                // RollingWindow: keep only the last MaxChangesToKeep changes
                if (Changes.Count > Config.MaxChangesToKeep)
                {
                    var excess = Changes.Count - Config.MaxChangesToKeep;
                    Changes.RemoveRange(0, excess);
                }
                break;

            case ThreadSummarizationStartedEvent:
                Status = ThreadStatus.Summarizing;
                break;

            case ThreadSummarizationCompletedEvent e:
                Summary = e.Summary;
                SummarizedAt = e.OccurredAt;
                // A completed summary closes the thread directly, with no separate
                // ThreadClosedEvent.
                Status = ThreadStatus.Closed;
                break;

            case ThreadSummarizationCancelledEvent:
                // Cancelling returns the thread to Active, keeping its changes and counts, so
                // ShouldSummarize can pick it up again.
                Status = ThreadStatus.Active;
                break;

            case ThreadClosedEvent:
                Status = ThreadStatus.Closed;
                break;

            case ThreadExperienceLinkedEvent e:
                if (!LinkedExperienceIds.Contains(e.ExperienceId))
                    LinkedExperienceIds.Add(e.ExperienceId);
                break;
        }
    }

    private ThreadStats CalculateUpdatedStats(ThreadChange change)
    {
        var isFileEdit = change.Type == ChangeType.FileEdit;
        // The with-expression copies the current Stats rather than changing it, so this
        // aggregate's state is left untouched until the event is applied.
        var updated = Stats with
        {
            TotalChanges = Stats.TotalChanges + 1,
            FilesModified = Stats.FilesModified + (isFileEdit ? 1 : 0),
            LinesAdded = Stats.LinesAdded + (isFileEdit ? change.Meta?.LinesAdded ?? 0 : 0),
            LinesRemoved = Stats.LinesRemoved + (isFileEdit ? change.Meta?.LinesRemoved ?? 0 : 0),
        };

        // These counters are set after the copy, so they must be settable outside an initializer.
        // Each change bumps exactly one of them, or none for other types.
        updated.PromptsCount = Stats.PromptsCount + (change.Type == ChangeType.Prompt ? 1 : 0);
        updated.ToolCallsCount = Stats.ToolCallsCount + (change.Type == ChangeType.ToolCall ? 1 : 0);
        updated.ResponsesCount = Stats.ResponsesCount + (change.Type == ChangeType.Response ? 1 : 0);

        return updated;
    }
}
