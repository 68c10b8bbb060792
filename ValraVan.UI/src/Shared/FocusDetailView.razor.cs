/*
 * Renders one focus: its status, knowledge items, memories, stash, attachments, related
 * experiences, agent cursors and per-agent inference transcripts. When FocusKey changes,
 * OnParametersSetAsync clears all per-focus state, closes the previous server-sent-event stream
 * and loads status, agent names and attachments, then items and related experiences for the
 * Knowledge tab. OnAfterRenderAsync opens the stream through JS interop. JavaScript calls
 * OnSseEvent, which re-arms a one-shot timer whose callback refetches status and applies it
 * through InvokeAsync. A load version number and a separate drill version number let late async
 * results be dropped, and BuildChatMessages turns the selected agent's events into chat messages.
 */
using ValraVan.UI.Abstractions.Models;
using ValraVan.UI.Abstractions.Services;
using ValraVan.Application.Abstractions.Focus;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Logging;
using Microsoft.JSInterop;

namespace ValraVan.UI.Components.Shared;

[Authorize]
public partial class FocusDetailView : IAsyncDisposable
{
    [Inject] private ILogger<FocusDetailView> Logger { get; set; } = default!;
    [Inject] private IJSRuntime JS { get; set; } = default!;
    /// <summary>
    /// Supplies every remote call the view makes: status, explore items, attachments, related
    /// experiences, drills, run events and agent display names.
    /// </summary>
    [Inject] private IUiFocusService FocusService { get; set; } = default!;

    /// <summary>
    /// A null key skips loading entirely. Any new non-null value triggers the full reset and reload
    /// in OnParametersSetAsync.
    /// </summary>
    [Parameter] public string? FocusKey { get; set; }

    private bool _loading = true;
    private string? _error;
    private UiFocusStatusResponse? _focusStatus;
    /// <summary>
    /// Agent id to display name, rebuilt on each initial status load. Ids with no entry are shown
    /// through TruncateId instead.
    /// </summary>
    private Dictionary<string, string> _agentNames = new();
    /// <summary>
    /// Agent ids whose synthesis text is shown in full rather than cut at 200 characters by
    /// TruncateSynthesis.
    /// </summary>
    private HashSet<string> _expandedCursors = new();
    /// <summary>
    /// 0 is the Knowledge tab and 2 the Inference tab, as the handlers below use them.
    /// </summary>
    private int _activeTabIndex = 0;
    private bool _loadingItems;
    /// <summary>
    /// Together with _loadingItems, this keeps LoadFocusItems to one request per focus key. Both
    /// flags are reset when the key changes.
    /// </summary>
    private bool _itemsLoaded;
    private List<UiFocusItemInfo>? _focusItems;
    // Files attached to this focus; read-only download links.
    private IReadOnlyList<UiFocusAttachmentInfo>? _attachments;
    // Memories recorded against this focus. Surfaces context the Items grid alone misses.
    private List<UiFocusMemoryInfo>? _focusMemories;
    private int _memoryCount;
    // Stashed entries evicted from this focus. Collapsed by default to avoid
    // noise on long-running focuses.
    private List<UiFocusStashInfo>? _focusStash;
    private bool _stashExpanded;
    private string? _focusText;
    // Related-experience results — populated when the Knowledge tab first
    // opens, after _focusItems load. May be null/empty when nothing matches.
    private List<UiSimilarResult>? _relatedExperiences;
    private bool _loadingRelated;
    private bool _relatedLoaded;
    private bool _showDrillPopup;
    private bool _loadingDrill;
    private string? _drillError;
    private UiDrillResponse? _drillResponse;
    /// <summary>
    /// Raised by each OpenDrill, so only the most recently requested drill may write its result or
    /// error.
    /// </summary>
    private int _drillVersion;
    /// <summary>
    /// Per-agent event lists. These come from the status payload, or from SelectRun's fetched
    /// events when a past run is chosen.
    /// </summary>
    private Dictionary<string, IReadOnlyList<UiInferenceEventEntry>>? _inferenceStreams;
    private List<ChatMessage> _chatMessages = new();
    private string? _selectedAgentId;
    /// <summary>
    /// Time the last debounced refresh was applied. MinValue makes the first event wait the plain
    /// 800 ms.
    /// </summary>
    private DateTime _lastRefresh = DateTime.MinValue;
    private List<UiInferenceRunSummary> _agentRuns = new();
    /// <summary>
    /// Handle JavaScript uses to call OnSseEvent. It is created per connection after render and
    /// released on key change and on dispose.
    /// </summary>
    private DotNetObjectReference<FocusDetailView>? _dotNetRef;
    /// <summary>
    /// Created with infinite due time, so it fires only after OnRealtimeEvent schedules it, and
    /// then only once per scheduling.
    /// </summary>
    private System.Threading.Timer? _debounceTimer;
    /// <summary>
    /// Cancelled in DisposeAsync. Its token goes to the status, attachment and agent-name calls and
    /// is checked by the debounced refresh.
    /// </summary>
    private CancellationTokenSource _disposeCts = new();
    /// <summary>
    /// Null means BuildChatMessages shows the selected cursor's live run.
    /// </summary>
    private string? _selectedRunId;

    protected override async Task OnParametersSetAsync()
    {
        // Matching the already-loaded key means the parent re-rendered with the same value.
        // Returning here stops a full reload on every parent render.
        if (FocusKey == null || FocusKey == _loadedKey)
            return;

        _loadedKey = FocusKey;
        // Each key's load takes a new number. A load still in flight for an earlier key sees its
        // number is stale after its await and leaves the new key's state alone.
        var version = ++_loadVersion;
        // State is cleared before the first await, so the render during loading shows a skeleton
        // rather than the previous focus's data.
        _loading = true;
        _error = null;
        _focusStatus = null;
        _itemsLoaded = false;
        _loadingItems = false;
        _focusItems = null;
        _attachments = null;
        _focusMemories = null;
        _memoryCount = 0;
        _focusStash = null;
        _stashExpanded = false;
        _focusText = null;
        _relatedExperiences = null;
        _relatedLoaded = false;
        _loadingRelated = false;
        _showDrillPopup = false;
        _drillResponse = null;
        _expandedCursors.Clear();
        _selectedAgentId = null;
        _selectedRunId = null;
        _agentRuns = new List<UiInferenceRunSummary>();
        _activeTabIndex = 0;

        // Disconnect previous SSE
        try
        {
            // Any exception is swallowed so the status load below still runs.
            await JS.InvokeVoidAsync("DispatchSse.disconnect", "focus-sse");
        }
        catch { }

        // A fresh reference is created only when OnAfterRenderAsync connects again.
        _dotNetRef?.Dispose();
        _dotNetRef = null;

        try
        {
            var statusValue = await FocusService.GetStatusAsync(FocusKey!, _disposeCts.Token);
            // The key changed during the await, so a newer load owns the fields. This one stops
            // without touching them.
            if (version != _loadVersion) return;
            if (statusValue != null)
            {
                _focusStatus = statusValue;
                _inferenceStreams = _focusStatus.InferenceStreams;

                // Names are resolved before the first render that shows the status, so cursors and
                // tasks appear with display names.
                await BuildAgentNameCacheAsync();
                if (version != _loadVersion) return;

                // The reset above always leaves this null here, so the first cursor's agent is
                // chosen. It stays null when there are no cursors.
                if (_selectedAgentId == null)
                    _selectedAgentId = _focusStatus.Cursors?.FirstOrDefault()?.AgentId;

                if (_selectedAgentId != null && _focusStatus.Runs != null
                    && _focusStatus.Runs.TryGetValue(_selectedAgentId, out var runList))
                {
                    // For example, agent a1 with runs [r9, r8] gets _selectedRunId r9, the first
                    // entry in the status list.
                    _agentRuns = runList.ToList();
                    if (_selectedRunId == null)
                        _selectedRunId = _agentRuns.FirstOrDefault()?.RunId;
                }

                // Built last because it reads the selected agent, its runs and _inferenceStreams,
                // all set just above.
                _chatMessages = BuildChatMessages();

                // Debounce timer BEFORE SSE connection to avoid NRE when event fires early
                if (_debounceTimer == null)
                    _debounceTimer = new System.Threading.Timer(_ => _ = DebouncedRefreshAsync(), null, Timeout.Infinite, Timeout.Infinite);

                // Connect SSE for real-time updates once rendered: no JS interop during prerender.
                _connectSse = true;
            }
            else if (!DefaultFocusDisplay.IsDefault(FocusKey))
            {
                _error = "Failed to load focus status";
            }

            // Attachments are independent of the status payload — load them
            // best-effort so a slow/failed file listing never blocks the tabs.
            try
            {
                // Requested whether or not status was found.
                var attachments = await FocusService.ListAttachmentsAsync(FocusKey!, _disposeCts.Token);
                if (version == _loadVersion) _attachments = attachments;
            }
            catch
            {
                if (version == _loadVersion) _attachments = null;
            }
        }
        catch (Exception ex)
        {
            // The exception text is shown directly as the view's error message.
            if (version == _loadVersion) _error = "Exception: " + ex.Message;
        }
        finally
        {
            // Only the load for the current key may end the loading state. A stale load leaves the
            // newer load's spinner in place.
            if (version == _loadVersion) _loading = false;
        }

        // Eagerly load focus items if the initial tab is Knowledge
        if (_focusStatus != null && _activeTabIndex == 0 && !_itemsLoaded)
        {
            // Awaited, not fired, so _focusText is set before LoadRelatedExperiences passes it as
            // the query hint.
            await LoadFocusItems();
            // Second pass: kick off the related-experiences lookup AFTER
            // items land, so the query can use them as context. Fire-and-
            // forget — drills should still be instant while skeleton renders.
            _ = LoadRelatedExperiences();
        }
    }

    private bool _connectSse;

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // The flag is cleared at once, so one request yields one connect, not one per later
        // render.
        if (!_connectSse || FocusKey is null) return;
        _connectSse = false;
        _dotNetRef = DotNetObjectReference.Create(this);
        try
        {
            // "focus-sse" is the same connection name the disconnect calls use. JavaScript calls
            // back OnSseEvent by name on the passed reference.
            await JS.InvokeVoidAsync("DispatchSse.connect",
                "focus-sse", "/api/events/stream", "FocusRealtimeEvent", FocusKey, _dotNetRef, nameof(OnSseEvent));
        }
        catch (Exception ex) when (ex is JSException or JSDisconnectedException)
        {
            // Only interop failures are logged and tolerated. The view then works without live
            // updates; other exceptions propagate.
            Logger.LogWarning(ex, "Real-time updates unavailable for focus {FocusKey}", FocusKey);
        }
    }

    private async Task OnTabIndexChanged(int index)
    {
        _activeTabIndex = index;
        // Items are fetched lazily the first time Knowledge is opened for this key, and at most
        // once per key.
        if (index == 0 && !_itemsLoaded) // Knowledge tab
        {
            await LoadFocusItems();
            // Same kick as the initial-load path — kick off related-experiences
            // after items land since the query can use items as context.
            _ = LoadRelatedExperiences();
        }
    }

    private void SelectAgentAndShowInference(string agentId)
    {
        // Same selection steps as SelectAgent, plus the switch to the Inference tab.
        _selectedAgentId = agentId;
        _selectedRunId = null;
        // Selecting an agent always jumps to its newest listed run. An agent with no run entry
        // gets an empty list and a null run, which means the live run.
        if (_focusStatus?.Runs != null && _focusStatus.Runs.TryGetValue(agentId, out var runList))
        {
            _agentRuns = runList.ToList();
            _selectedRunId = _agentRuns.FirstOrDefault()?.RunId;
        }
        else
        {
            _agentRuns = new List<UiInferenceRunSummary>();
        }
        _chatMessages = BuildChatMessages();
        _activeTabIndex = 2; // Inference tab
    }

    private void SelectAgent(string agentId)
    {
        _selectedAgentId = agentId;
        _selectedRunId = null;
        if (_focusStatus?.Runs != null && _focusStatus.Runs.TryGetValue(agentId, out var runList))
        {
            _agentRuns = runList.ToList();
            _selectedRunId = _agentRuns.FirstOrDefault()?.RunId;
        }
        else
        {
            _agentRuns = new List<UiInferenceRunSummary>();
        }
        _chatMessages = BuildChatMessages();
    }

    private bool IsHeartbeatRecent()
    {
        if (_focusStatus?.Heartbeat == null) return false;
        // Healthy if the last beat is within twice the stated interval. For example, IntervalMs
        // 30000 allows 60 s: 50 s elapsed gives true, 61 s gives false. Timestamp is compared with
        // UtcNow.
        var elapsed = DateTime.UtcNow - _focusStatus.Heartbeat.Timestamp;
        var interval = TimeSpan.FromMilliseconds(_focusStatus.Heartbeat.IntervalMs * 2);
        return elapsed <= interval;
    }

    private async Task LoadFocusItems()
    {
        // Already loaded, already loading, or no key: nothing to do.
        if (_itemsLoaded || _loadingItems || FocusKey == null) return;

        // The current version is read, not raised, so a key change during the fetch makes this
        // result stale.
        var version = _loadVersion;
        _loadingItems = true;

        try
        {
            // Capped at 50 items. No cancellation token is passed here.
            var exploreResult = await FocusService.GetExploreAsync(FocusKey, limit: 50);
            if (version != _loadVersion) return;
            _focusText = exploreResult.FocusText;
            _focusItems = exploreResult.Items.ToList();
            // Section renders only when non-empty.
            _focusMemories = exploreResult.Memories?.ToList();
            _memoryCount = exploreResult.MemoryCount;
            _focusStash = exploreResult.Stash?.ToList();
        }
        catch (Exception ex)
        {
            // The failure goes to the shared _error, the same field used for status failures.
            if (version == _loadVersion) _error = "Failed to load items: " + ex.Message;
        }
        finally
        {
            // This is set in finally, so the empty state can show after a failed load instead of a
            // skeleton that never ends. A load for an earlier key leaves the new key's flags alone.
            if (version == _loadVersion)
            {
                _loadingItems = false;
                _itemsLoaded = true;
            }
        }
    }

    /// <summary>
    /// Load related experiences for this focus, seeded with the focus text.
    /// Fire-and-forget — an empty state renders when nothing matches.
    /// </summary>
    private async Task LoadRelatedExperiences()
    {
        // Match the LoadFocusItems pattern: also guard in-flight so a concurrent
        // tab re-entry / OnParametersSetAsync doesn't fire two parallel probes.
        if (_relatedLoaded || _loadingRelated || FocusKey == null)
            return;

        // Captured, not raised, like LoadFocusItems. A result for an older key is dropped.
        var version = _loadVersion;
        _loadingRelated = true;
        try
        {
            try
            {
                // At most 8 results. The hint is null when items failed to load or had no focus
                // text.
                var results = await FocusService.GetRelatedExperiencesAsync(
                    focusKey: FocusKey!,
                    limit: 8,
                    queryHint: _focusText);
                if (version != _loadVersion) return;
                _relatedExperiences = results.ToList();
            }
            catch (Exception ex)
            {
                // Logged only at debug level. The section then shows its empty state instead of an
                // error.
                Logger.LogDebug(ex, "similar() failed for focus {Focus}; related-experiences section will be empty", FocusKey);
                if (version == _loadVersion) _relatedExperiences = null;
            }
        }
        finally
        {
            if (version == _loadVersion)
            {
                _loadingRelated = false;
                _relatedLoaded = true;
            }
            // The method runs fire-and-forget, so no event handler re-renders after it ends. This
            // explicit render shows the results, even for a stale load.
            await InvokeAsync(StateHasChanged);
        }
    }

    private async Task DrillFocusItem(UiFocusItemInfo item)
    {
        // Keys without '/' are qualified by the current focus: item "notes" under focus "alpha"
        // becomes "alpha/notes", while "beta/notes" is used unchanged. The raw key is still passed
        // as itemKey.
        var experienceId = item.Key.Contains('/') ? item.Key : $"{FocusKey}/{item.Key}";
        await OpenDrill(experienceId, itemKey: item.Key);
    }

    private async Task DrillRelatedExperience(UiSimilarResult r)
    {
        await OpenDrill(r.Key);
    }

    private async Task DrillIntoLink(string experienceId)
    {
        await OpenDrill(experienceId);
    }

    private async Task OpenDrill(string id, string? itemKey = null)
    {
        // Each drill takes a new number. If two drills overlap, only the later one's answer, error
        // or loading flag is applied.
        var version = ++_drillVersion;
        _showDrillPopup = true;
        _loadingDrill = true;
        _drillError = null;
        _drillResponse = null;
        // Forces a render before the await so the popup appears at once with its spinner.
        StateHasChanged();

        try
        {
            var response = await FocusService.DrillAsync(id, itemKey);
            // A newer drill started while this one loaded; its answer is the one to show.
            if (version != _drillVersion) return;
            if (response != null)
            {
                _drillResponse = response;
            }
            else
            {
                _drillError = "Failed to load details";
            }
        }
        catch (Exception ex)
        {
            if (version == _drillVersion) _drillError = "Exception: " + ex.Message;
        }
        finally
        {
            if (version == _drillVersion) _loadingDrill = false;
            // Renders even for a superseded drill. Its state is simply left as the newer drill set
            // it.
            StateHasChanged();
        }
    }

    /// <summary>
    /// _drillVersion is not changed, so a drill still loading may fill _drillResponse after close;
    /// the popup stays hidden until reopened.
    /// </summary>
    private void CloseDrillPopup()
    {
        _showDrillPopup = false;
        _drillResponse = null;
    }

    /// <summary>
    /// Ids longer than 16 characters become 13 characters plus "...", 16 in all. Shorter ids are
    /// returned unchanged.
    /// </summary>
    private static string TruncateId(string id) => id.Length > 16 ? id[..13] + "..." : id;

    /// <summary>
    /// Compared in lower case, so "Explore" and "EXPLORE" both map to "info". Null or unknown modes
    /// get no class.
    /// </summary>
    private string GetModeChip(string? mode) => mode?.ToLower() switch
    {
        "explore" => "info",
        "collaborate" => "success",
        "analyze" => "warn",
        "decide" => "danger",
        _ => ""
    };

    /// <summary>
    /// Exact, case-sensitive match. Any other status gets no class.
    /// </summary>
    private static string GetTaskStatusChip(string status) => status switch
    {
        "Completed" => "success",
        "InProgress" => "warn",
        _ => ""
    };

    private bool IsStaleAgent(string? agentId)
    {
        if (string.IsNullOrEmpty(agentId) || _focusStatus?.Cursors == null) return false;
        var cursor = _focusStatus.Cursors.FirstOrDefault(c => c.AgentId == agentId);
        // Stale means the agent's cursor last beat more than 5 minutes ago. Agents with no cursor
        // are never stale.
        return cursor != null && (DateTime.UtcNow - cursor.LastHeartbeat).TotalMinutes > 5;
    }

    private static string GetFindingStatusChip(string status) => status switch
    {
        "Accepted" => "success",
        "Rejected" => "danger",
        _ => ""
    };

    /// <summary>
    /// Examples: 1023 gives "1023 B", 1536 gives "1.5 KB", 2048 gives "2 KB", and 1048576 gives "1
    /// MB".
    /// </summary>
    private static string FormatBytes(long bytes)
    {
        if (bytes < 1024) return $"{bytes} B";
        if (bytes < 1024 * 1024) return $"{bytes / 1024.0:0.#} KB";
        return $"{bytes / (1024.0 * 1024.0):0.#} MB";
    }

    private static string FormatRelativeTime(DateTime utcTime)
    {
        var elapsed = DateTime.UtcNow - utcTime;
        // Each unit is truncated toward zero. For example, 90 s gives "1m ago" and 25 h gives "1d
        // ago".
        if (elapsed.TotalSeconds < 60) return $"{(int)elapsed.TotalSeconds}s ago";
        if (elapsed.TotalMinutes < 60) return $"{(int)elapsed.TotalMinutes}m ago";
        if (elapsed.TotalHours < 24) return $"{(int)elapsed.TotalHours}h ago";
        return $"{(int)elapsed.TotalDays}d ago";
    }

    private static string FormatTokenCount(int tokens)
    {
        // Examples: 999 gives "999", 1500 gives "1.5k", and 2345678 gives "2.3M".
        if (tokens >= 1_000_000) return $"{tokens / 1_000_000.0:F1}M";
        if (tokens >= 1_000) return $"{tokens / 1_000.0:F1}k";
        return tokens.ToString();
    }

    private static bool IsInferring(UiFocusCursorData cursor)
    {
        // An agent-driven active cursor whose driver has produced neither a synthesis nor an error
        // yet is still mid-inference.
        return cursor.DriverType == "agent" &&
               cursor.Status == "Active" &&
               cursor.Driver is not null &&
               string.IsNullOrEmpty(cursor.Driver.Synthesis) &&
               string.IsNullOrEmpty(cursor.Driver.Error);
    }

    private string ResolveAgentName(string agentId)
    {
        return _agentNames.TryGetValue(agentId, out var name) ? name : TruncateId(agentId);
    }

    private async Task BuildAgentNameCacheAsync()
    {
        // Cleared first, so names from a previous focus never leak into the new one.
        _agentNames.Clear();
        if (_focusStatus == null) return;

        // Ids from cursors, task claims, scene setter, temp leader, heartbeat and audit are merged
        // into one set. This deduplicates them and lets one batched call resolve them all.
        var ids = new HashSet<string>();
        if (_focusStatus.Cursors != null)
            foreach (var c in _focusStatus.Cursors) ids.Add(c.AgentId);
        if (_focusStatus.Tasks?.Tasks != null)
            foreach (var t in _focusStatus.Tasks.Tasks)
                if (!string.IsNullOrEmpty(t.ClaimedBy)) ids.Add(t.ClaimedBy);
        if (!string.IsNullOrEmpty(_focusStatus.SceneSetterId)) ids.Add(_focusStatus.SceneSetterId);
        if (!string.IsNullOrEmpty(_focusStatus.TempLeaderId)) ids.Add(_focusStatus.TempLeaderId);
        if (_focusStatus.Heartbeat != null && !string.IsNullOrEmpty(_focusStatus.Heartbeat.AgentId))
            ids.Add(_focusStatus.Heartbeat.AgentId);
        if (_focusStatus.RecentAudit != null)
            foreach (var a in _focusStatus.RecentAudit)
                if (!string.IsNullOrEmpty(a.AgentId)) ids.Add(a.AgentId);

        var names = await FocusService.ResolveAgentNamesAsync(ids, _disposeCts.Token);
        foreach (var entry in names)
            _agentNames[entry.AgentId] = entry.DisplayName;
    }

    private static string GetCursorStatusChip(UiFocusCursorData cursor)
    {
        // The inferring state overrides the plain "Active" colour.
        if (IsInferring(cursor)) return "info";
        return cursor.Status switch { "Active" => "success", "Completed" => "accent", "Error" => "danger", _ => "" };
    }

    private static string GetCursorStatusLabel(UiFocusCursorData cursor)
    {
        return IsInferring(cursor) ? "Inferring" : cursor.Status;
    }

    private static double GetToolProgress(UiFocusCursorData cursor)
    {
        if (cursor.Driver is null || cursor.Driver.MaxToolCalls <= 0) return 0;
        // Capped at 100. For example, 18 of 20 tool calls gives 90. A missing driver or a
        // non-positive limit gives 0.
        return Math.Min(100, (double)cursor.Driver.ToolCallCount / cursor.Driver.MaxToolCalls * 100);
    }

    private static string GetToolProgressVar(UiFocusCursorData cursor)
    {
        var pct = GetToolProgress(cursor);
        // 90 or more is danger, 70 to 89 warn, and anything lower accent.
        if (pct >= 90) return "danger";
        if (pct >= 70) return "warn";
        return "accent";
    }

    private string TruncateSynthesis(UiFocusCursorData cursor)
    {
        var text = cursor.Driver?.Synthesis ?? "";
        // Text of 200 characters or fewer, or text the user has expanded, is shown whole.
        if (text.Length <= 200 || _expandedCursors.Contains(cursor.AgentId))
            return text;
        return text[..200] + "...";
    }

    private void ToggleCursorExpand(string agentId)
    {
        // Add returns false when the id is already present, and then it is removed. Each call
        // flips the state.
        if (!_expandedCursors.Add(agentId))
            _expandedCursors.Remove(agentId);
    }

    private static bool IsInferenceAudit(UiFocusAuditEntry audit)
    {
        return audit.Action.StartsWith("bridge_tool") || audit.Action == "inference_complete" || audit.Action.StartsWith("bridge_tool_start");
    }

    private static string GetAuditActionVar(UiFocusAuditEntry audit)
    {
        // "bridge_tool_start" is tested before "bridge_tool" because every start action also
        // begins with "bridge_tool" and would otherwise get the accent colour.
        if (audit.Action == "inference_complete") return "success-text";
        if (audit.Action.StartsWith("bridge_tool_start")) return "info-text";
        if (audit.Action.StartsWith("bridge_tool")) return "accent-text";
        return "text-3";
    }

    private static string FormatAuditAction(string action)
    {
        // For example, "bridge_tool_start:search" becomes "Tool: search" and "bridge_tool:search"
        // becomes "Tool done: search". Other actions are shown as they are.
        if (action.StartsWith("bridge_tool_start:"))
            return "Tool: " + action["bridge_tool_start:".Length..];
        if (action.StartsWith("bridge_tool:"))
            return "Tool done: " + action["bridge_tool:".Length..];
        if (action == "inference_complete")
            return "Inference completed";
        return action;
    }

    private UiFocusCursorData? GetSelectedCursor()
    {
        var cursors = _focusStatus?.Cursors;
        return cursors?.FirstOrDefault(c => c.AgentId == _selectedAgentId);
    }

    /// <summary>
    /// Messages come in this order: instruction, then the streamed thinking, response and tool-call
    /// events, then synthesis, then error.
    /// </summary>
    private List<ChatMessage> BuildChatMessages()
    {
        var messages = new List<ChatMessage>();
        var cursor = GetSelectedCursor();
        if (cursor == null || _selectedAgentId == null) return messages;

        var selectedRun = _agentRuns.FirstOrDefault(r => r.RunId == _selectedRunId);
        // Live when no run is chosen or the chosen run is the cursor's current driver run. Live
        // text comes from cursor.Driver, and a past run's text comes from its run summary.
        var isLiveRun = _selectedRunId == null || _selectedRunId == cursor.Driver?.RunId;

        var instruction = !isLiveRun ? selectedRun?.Instruction : cursor.Driver?.Instruction;
        if (!string.IsNullOrEmpty(instruction))
            messages.Add(new ChatMessage { Type = ChatMessageType.Instruction, Text = instruction });

        if (_inferenceStreams != null && _inferenceStreams.TryGetValue(_selectedAgentId, out var stream) && stream.Count > 0)
        {
            // The stored list is reversed before any processing, and every loop below treats the
            // reversed order as the order of events.
            var fromDb = stream.Reverse().ToList();

            // Pair tool_end events with their tool_start by toolCallId; ends
            // without an id are matched in arrival order.
            var pendingToolEnds = new Dictionary<string, UiInferenceEventEntry>();
            var orphanToolEnds = new Queue<UiInferenceEventEntry>();
            // If two ends share an id, the later one in the reversed list overwrites the earlier
            // in the map.
            foreach (var evt in fromDb.Where(e => e.EventType == "tool_end"))
            {
                if (!string.IsNullOrEmpty(evt.ToolCallId))
                    pendingToolEnds[evt.ToolCallId] = evt;
                else
                    orphanToolEnds.Enqueue(evt);
            }

            var textBuffer = new System.Text.StringBuilder();
            ChatMessageType? bufferType = null;

            // Emits the accumulated text of one type as a single message and empties the buffer.
            // Nothing is added when the buffer is empty.
            void FlushBuffer()
            {
                if (bufferType.HasValue && textBuffer.Length > 0)
                {
                    messages.Add(new ChatMessage { Type = bufferType.Value, Text = textBuffer.ToString() });
                    textBuffer.Clear();
                    bufferType = null;
                }
            }

            foreach (var evt in fromDb)
            {
                switch (evt.EventType)
                {
                    case "thinking":
                        // Consecutive fragments of one type merge. For example, thinking,
                        // thinking, chunk, chunk yields one Thinking and one Response message.
                        if (bufferType != ChatMessageType.Thinking) FlushBuffer();
                        bufferType = ChatMessageType.Thinking;
                        textBuffer.Append(evt.Text);
                        break;
                    case "chunk":
                    case "text_delta":
                        if (bufferType != ChatMessageType.Response) FlushBuffer();
                        bufferType = ChatMessageType.Response;
                        textBuffer.Append(evt.Text);
                        break;
                    case "tool_start":
                        // Text before a tool call ends here, so text after it starts a new
                        // message.
                        FlushBuffer();
                        UiInferenceEventEntry? matchedEnd = null;
                        if (!string.IsNullOrEmpty(evt.ToolCallId))
                            pendingToolEnds.Remove(evt.ToolCallId, out matchedEnd);
                        // The id match is tried first. Otherwise the oldest id-less end is taken,
                        // and if none is left the call shows as in progress.
                        matchedEnd ??= orphanToolEnds.Count > 0 ? orphanToolEnds.Dequeue() : null;

                        messages.Add(new ChatMessage
                        {
                            Type = ChatMessageType.ToolCall,
                            ToolName = evt.ToolName ?? "unknown",
                            ToolCallId = evt.ToolCallId,
                            Status = matchedEnd?.Status,
                            DurationMs = matchedEnd?.DurationMs,
                            InProgress = matchedEnd == null
                        });
                        break;
                    // Ends make no message of their own. They appear only through the tool_start
                    // pairing above.
                    case "tool_end":
                        break;
                }
            }
            FlushBuffer();
        }

        var synthesis = !isLiveRun ? selectedRun?.Synthesis : cursor.Driver?.Synthesis;
        if (!string.IsNullOrEmpty(synthesis))
            messages.Add(new ChatMessage { Type = ChatMessageType.Synthesis, Text = synthesis });

        var error = !isLiveRun ? selectedRun?.Error : cursor.Driver?.Error;
        if (!string.IsNullOrEmpty(error))
            messages.Add(new ChatMessage { Type = ChatMessageType.Error, Text = error });

        return messages;
    }

    private async Task SelectRun(string runId)
    {
        _selectedRunId = runId;
        if (FocusKey != null && _selectedAgentId != null)
        {
            try
            {
                // Fetches up to 200 events of the chosen run and stores them under the agent id,
                // where BuildChatMessages reads them. On failure, messages are rebuilt from
                // whatever stream is already held.
                var events = await FocusService.GetRunEventsAsync(FocusKey, _selectedAgentId, runId, 200);
                // A newer run, agent or focus was picked while these loaded; that pick rebuilt the
                // messages itself.
                if (runId != _selectedRunId) return;

                if (_inferenceStreams == null)
                    _inferenceStreams = new Dictionary<string, IReadOnlyList<UiInferenceEventEntry>>();
                _inferenceStreams[_selectedAgentId] = events;
            }
            catch { }
        }
        _chatMessages = BuildChatMessages();
    }

    /// <summary>
    /// Compared in OnParametersSetAsync so only a changed key starts a reload.
    /// </summary>
    private string? _loadedKey; // track what we already loaded to avoid repeated reloads
    /// <summary>
    /// Raised once per key change. Every async load captures it and writes state only if it still
    /// matches after its awaits.
    /// </summary>
    private int _loadVersion;

    /// <summary>
    /// SSE event method called from JavaScript - routes to debounced refresh.
    /// </summary>
    [JSInvokable]
    public void OnSseEvent()
    {
        OnRealtimeEvent();
    }

    /// <summary>
    /// Called on any real-time event (lifecycle, memory write, etc.).
    /// Debounces to max 1 refresh per 2 seconds.
    /// </summary>
    private void OnRealtimeEvent()
    {
        var now = DateTime.UtcNow;
        var sinceLast = now - _lastRefresh;
        // If the last refresh was 0.5 s ago, the wait is 1500 ms; if 5 s ago, 800 ms. Each call
        // reschedules the one pending firing, so a burst of events produces a single refresh after
        // the last event.
        var delay = sinceLast < TimeSpan.FromSeconds(2)
            ? (int)(TimeSpan.FromSeconds(2) - sinceLast).TotalMilliseconds
            : 800;

        // The timer exists only after a successful status load. Events before then trigger
        // nothing.
        _debounceTimer?.Change(delay, Timeout.Infinite);
    }

    // Guards DebouncedRefreshAsync against concurrent requests + post-dispose access.
    private int _refreshInFlight = 0;

    /// <summary>
    /// Debounced refresh: fires at most once per 2s regardless of event frequency.
    /// Uses Interlocked to drop overlapping refreshes (the in-flight one will pick
    /// up the latest state at the end via its own InvokeAsync).
    /// </summary>
    private async Task DebouncedRefreshAsync()
    {
        if (FocusKey == null)
            return;

        // Drop overlapping refreshes — only one in-flight at a time.
        if (Interlocked.CompareExchange(ref _refreshInFlight, 1, 0) != 0)
            return;

        try
        {
            var ct = _disposeCts.Token;
            if (ct.IsCancellationRequested)
                return;

            // Run the service call on the threadpool; only marshal state mutations
            // back to Blazor's sync context.
            var version = _loadVersion;
            // ConfigureAwait(false) lets the continuation leave Blazor's context, which is why all
            // state changes below go through InvokeAsync.
            var statusValue = await FocusService.GetStatusAsync(FocusKey, ct).ConfigureAwait(false);
            if (ct.IsCancellationRequested)
                return;

            if (statusValue is null)
                return;

            await InvokeAsync(() =>
            {
                // The focus changed while this refresh was in flight; its status belongs to the old key.
                if (version != _loadVersion) return;
                _focusStatus = statusValue;
                _lastRefresh = DateTime.UtcNow;

                var selectedId = _selectedAgentId;
                if (selectedId != null && _focusStatus.Runs != null &&
                    _focusStatus.Runs.TryGetValue(selectedId, out var runs))
                {
                    _agentRuns = runs.ToList();
                    var latestRunId = _agentRuns.FirstOrDefault()?.RunId;

                    // The user's chosen run is kept unless a newer first-listed run is Active. For
                    // example, with r1 chosen and r2 newly Active, the view moves to r2; with r2
                    // Completed, it stays on r1.
                    if (_selectedRunId is null || (_agentRuns.Count > 0 && _selectedRunId != latestRunId && _agentRuns.Any(r => r.RunId == latestRunId && r.Status == "Active")))
                    {
                        _selectedRunId = latestRunId;
                    }
                }

                var streams = _focusStatus.InferenceStreams ?? new Dictionary<string, IReadOnlyList<UiInferenceEventEntry>>();

                var driverCursor = GetSelectedCursor();
                // When a past run is shown, its events fetched by SelectRun are kept instead of
                // the live stream from status.
                if (selectedId != null && _selectedRunId != null
                    && _selectedRunId != driverCursor?.Driver?.RunId
                    && _inferenceStreams != null
                    && _inferenceStreams.TryGetValue(selectedId, out var runEvents))
                {
                    // Copied into a new dictionary before overriding, so the one held by
                    // _focusStatus stays as received.
                    streams = new Dictionary<string, IReadOnlyList<UiInferenceEventEntry>>(streams);
                    streams[selectedId] = runEvents;
                }

                _inferenceStreams = streams;
                _chatMessages = BuildChatMessages();
                StateHasChanged();
            });
        }
        catch (OperationCanceledException)
        {
            // Component disposing — silent.
        }
        catch (Exception ex)
        {
            Logger.LogWarning(ex, "Debounced refresh failed for focus {FocusKey}", FocusKey);
        }
        finally
        {
            // Cleared in every path, including failures and early returns, so later events can
            // refresh again.
            Interlocked.Exchange(ref _refreshInFlight, 0);
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Signal cancellation FIRST — pending awaits in DebouncedRefreshAsync
        // will see it and bail out instead of touching a disposed component.
        _disposeCts.Cancel();

        try
        {
            // Any exception is swallowed so the reference, timer and token source below are still
            // released.
            await JS.InvokeVoidAsync("DispatchSse.disconnect", "focus-sse");
        }
        catch { }

        _dotNetRef?.Dispose();
        _debounceTimer?.Dispose();
        _disposeCts.Dispose();
    }

    /// <summary>
    /// One transcript entry. Text is used by the instruction, thinking, response, synthesis and
    /// error kinds; the tool fields are used by ToolCall.
    /// </summary>
    private class ChatMessage
    {
        public ChatMessageType Type { get; init; }
        public string Text { get; init; } = "";
        public string? ToolName { get; init; }
        public string? ToolCallId { get; init; }
        public string? Status { get; init; }
        public int? DurationMs { get; init; }
        public bool InProgress { get; init; }
    }

    private enum ChatMessageType
    {
        Instruction,
        Thinking,
        ToolCall,
        Response,
        Synthesis,
        Error
    }
}
