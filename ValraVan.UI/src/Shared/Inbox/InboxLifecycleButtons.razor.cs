/*
 * Renders the lifecycle controls for one inbox aggregate and, when the item is an approval
 * request, Approve/Deny buttons for it. Which actions are offered comes from InboxActions.For, fed
 * with the aggregate's status, its escalation level and whether the viewer may resolve. Every
 * action goes through Run, which marks the component busy, clears the last error, awaits the
 * service call and then raises OnChanged so the parent reloads; any exception becomes _lastError
 * and a logged warning. The defer, resolve, reject, comment and escalate dialogs are boolean
 * flags, and opening one closes some of the others. Each confirm handler closes its dialog only if
 * _lastError is still null afterwards. The escalate dialog loads channels first, then targets and
 * priorities for the chosen channel, then recipients for a chosen container, and submits a
 * directive at one level higher.
 */
using ValraVan.Inbox.Contracts;
using ValraVan.UI.Abstractions;
using ValraVan.UI.Abstractions.Models;
using ValraVan.UI.Abstractions.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Logging;

namespace ValraVan.UI.Components.Shared.Inbox;

[Authorize]
public partial class InboxLifecycleButtons : ComponentBase
{
    /// <summary>
    /// Its AggregateKey is the key passed to every lifecycle and escalation call here, and its
    /// Status and EscalationLevel decide which actions are offered.
    /// </summary>
    [Parameter, EditorRequired] public UiInboxAggregate Aggregate { get; set; } = default!;

    /// <summary>
    /// Read only by the approval logic; when null, IsAddressedToSomeoneElse is false.
    /// </summary>
    [Parameter]
    public UiInboxItem? Item { get; set; }

    /// <summary>
    /// Raised after each successful Run operation, and also after a failed approval, before the
    /// failure is thrown.
    /// </summary>
    [Parameter] public EventCallback OnChanged { get; set; }

    [Inject] private IIdentityContext Identity { get; set; } = default!;
    [Inject] private ILogger<InboxLifecycleButtons> Logger { get; set; } = default!;
    [Inject] private IUiEscalationService Escalation { get; set; } = default!;

    [Inject] private IUiInboxService Inbox { get; set; } = default!;

    [Inject] private IUiInboxLifecycleService Lifecycle { get; set; } = default!;

    /// <summary>
    /// True only while Run is awaiting an operation.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Null means the last action succeeded; confirm handlers test this before closing their
    /// dialog, and every toggle clears it.
    /// </summary>
    private string? _lastError;
    private bool _showComment;
    private string _commentText = string.Empty;
    private ElementReference _commentRef;
    /// <summary>
    /// Set when the comment dialog opens and consumed in OnAfterRenderAsync, so focus is requested
    /// only once the textarea has been rendered.
    /// </summary>
    private bool _focusCommentPending;

    // The Escalate dialog: channel + target + priority + note, all offered by
    // the escalation service, then lifecycle escalate.
    private bool _showDefer;
    private bool _showEscalate;
    /// <summary>
    /// Default channel key, used until the channel list loads; LoadEscalateAsync replaces it with
    /// the first listed channel if it is not among them.
    /// </summary>
    private string _escChannel = "gf";
    private string _escQuery = string.Empty;
    private string _escTargetId = string.Empty;
    private string _escTargetLabel = string.Empty;
    private string _escPriorityId = string.Empty;
    private string _escNote = string.Empty;
    private IReadOnlyList<UiEscalationChannel> _escChannels = Array.Empty<UiEscalationChannel>();
    private IReadOnlyList<UiEscalationTarget> _escTargets = Array.Empty<UiEscalationTarget>();
    private IReadOnlyList<UiEscalationPriority> _escPriorities = Array.Empty<UiEscalationPriority>();
    /// <summary>
    /// True while escalation options load or while an escalation is being submitted.
    /// </summary>
    private bool _escBusy;

    // Assignee: a channel MAY ALSO name an individual.
    // Offered only where the channel returns recipients for the chosen container.
    private string _escRecipientQuery = string.Empty;
    private string _escRecipientId = string.Empty;
    private string _escRecipientLabel = string.Empty;
    private IReadOnlyList<UiEscalationTarget> _escRecipients = Array.Empty<UiEscalationTarget>();
    /// <summary>
    /// Set once per container selection, from the first unfiltered recipient search.
    /// </summary>
    private bool _recipientsAvailable;

    /// <summary>
    /// Human alias for the selected container column, taken from the kind of
    /// the first target (Project/Repository/Channel). "Recipient" when no
    /// target kind is known.
    /// </summary>
    private string ContainerLabel => _escTargets.Count > 0 ? _escTargets[0].Kind switch
    {
        "project" => "Project",
        "repo" or "repository" => "Repository",
        "channel" => "Channel",
        _ => "Recipient",
    } : "Recipient";

    /// <summary>Column footer: name search + match count.</summary>
    private string TargetsCaption => string.IsNullOrWhiteSpace(_escQuery)
        ? _escTargets.Count > 0 ? $"{_escTargets.Count} shown — type to find more" : "Type to search."
        : _escTargets.Count > 0 ? $"{_escTargets.Count} match(es) — refine to narrow" : $"No matches for “{_escQuery}”.";

    /// <summary>
    /// Mirrors TargetsCaption for the people column, e.g. an empty query with 3 recipients gives "3
    /// shown — type to find more".
    /// </summary>
    private string RecipientsCaption => string.IsNullOrWhiteSpace(_escRecipientQuery)
        ? _escRecipients.Count > 0 ? $"{_escRecipients.Count} shown — type to find more" : "Type to search people."
        : _escRecipients.Count > 0 ? $"{_escRecipients.Count} match(es) — refine to narrow" : $"No matches for “{_escRecipientQuery}”.";

    /// <summary>
    /// Acts only when a focus request is pending; the flag is cleared before awaiting, so a later
    /// render does not retry a failed focus.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (_focusCommentPending)
        {
            _focusCommentPending = false;
            try { await _commentRef.FocusAsync(); }
            catch { /* the textarea may not have mounted/focusable yet */ }
        }
    }

    private async Task OnCommentKeyDown(KeyboardEventArgs e)
    {
        // Ctrl+Enter or Cmd+Enter submits the comment; plain Enter is left to the textarea.
        if (e.Key == "Enter" && (e.CtrlKey || e.MetaKey))
        {
            await OnComment();
        }
    }

    /// <summary>
    /// Returns false whenever there is no aggregate.
    /// </summary>
    private bool Offers(string action) => Aggregate is not null && CurrentActions.Contains(action);

    /// <summary>
    /// Recomputed on every access, so the offered actions follow the aggregate after the parent
    /// reloads it.
    /// </summary>
    private IReadOnlyList<string> CurrentActions => Aggregate is not null
        ? InboxActions.For(LocalStatus(Aggregate.Status), Aggregate.EscalationLevel, CanResolve)
        : Array.Empty<string>();

    /// <summary>
    /// One-to-one map from the UI status enum to the contract enum; any other value throws, and
    /// that exception surfaces through CurrentActions.
    /// </summary>
    private static InboxLocalStatus LocalStatus(UiLocalStatus status) => status switch
    {
        UiLocalStatus.Open => InboxLocalStatus.Open,
        UiLocalStatus.Acked => InboxLocalStatus.Acked,
        UiLocalStatus.Deferred => InboxLocalStatus.Deferred,
        UiLocalStatus.Escalated => InboxLocalStatus.Escalated,
        UiLocalStatus.Resolved => InboxLocalStatus.Resolved,
        UiLocalStatus.Reopened => InboxLocalStatus.Reopened,
        _ => throw new ArgumentOutOfRangeException(nameof(status), status, "Unmapped inbox status."),
    };

    /// <summary>
    /// E.g. RequiresApproval true with ViewerCanApprove false gives false, so InboxActions.For is
    /// told the viewer cannot resolve.
    /// </summary>
    private bool CanResolve =>
        Aggregate is not null && (!Aggregate.RequiresApproval || Aggregate.ViewerCanApprove);

    /// <summary>
    /// An item-level approval-request card carries Approve/Deny (per-row
    /// decide), gated by whether the viewer qualifies and it is pending.
    /// </summary>
    private bool IsApprovalItem => UiInboxApproval.IsApproval(Item);

    /// <summary>
    /// A null Status still counts as pending, because null matches none of the three listed
    /// terminal strings.
    /// </summary>
    private bool ApprovalActionable =>
        IsApprovalItem
        && Item?.Status is not ("acknowledged" or "completed" or "rejected")
        && !IsAddressedToSomeoneElse;

    /// <summary>
    /// Item-scoped approver targets: the viewer qualifies if any of their
    /// roles, groups or their user id appears.
    /// </summary>
    private bool IsAddressedToSomeoneElse =>
        Item?.ApproverTargets is { Length: > 0 } ? !ViewerMatchesAnyTarget : false;

    /// <summary>
    /// Item! holds because this is only evaluated after IsAddressedToSomeoneElse found a non-empty
    /// target list; prefixes are matched case-sensitively, e.g. "Role:Admin" checks
    /// IsInRole("Admin") and "UserId:42" is compared ordinally with Identity.UserId, while a target
    /// with any other prefix matches nothing.
    /// </summary>
    private bool ViewerMatchesAnyTarget =>
        Identity is not null
        && Item!.ApproverTargets.Any(t =>
            (t.StartsWith("Role:", StringComparison.Ordinal) && Identity.IsInRole(t["Role:".Length..]))
            || (t.StartsWith("Group:", StringComparison.Ordinal) && Identity.IsInGroup(t["Group:".Length..]))
            || (t.StartsWith("UserId:", StringComparison.Ordinal) && string.Equals(Identity.UserId, t["UserId:".Length..], StringComparison.Ordinal)));

    private string? ApprovalRequestId => UiInboxApproval.ApprovalRequestId(Item);

    private Task OnApprove() => RunApproval(true);
    private Task OnDeny() => RunApproval(false);

    private async Task RunApproval(bool approve)
    {
        var reqId = ApprovalRequestId;
        // A missing id sets the error and returns without Run, so no service call is made and
        // OnChanged is not raised.
        if (string.IsNullOrEmpty(reqId))
        {
            _lastError = "Approval request id missing.";
            return;
        }

        await Run(async () =>
        {
            var r = approve
                ? await Inbox.ApproveApprovalAsync(reqId)
                : await Inbox.DenyApprovalAsync(reqId);
            if (!r.Success)
            {
                // The request may have been decided elsewhere (e.g. in Telegram): the card reloads
                // to show the row as it now stands, and throwing turns the result into _lastError.
                await OnChanged.InvokeAsync();
                throw new InvalidOperationException(r.Error ?? "Approval action failed.");
            }
        });
    }

    private async Task OnAck()
    {
        await Run(() => Lifecycle.AckAsync(Aggregate.AggregateKey));
    }

    private void ToggleDefer()
    {
        _showDefer = !_showDefer;
        _lastError = null;
        if (_showDefer) { _showComment = false; _showReject = false; }
    }

    private void CancelDefer() => _showDefer = false;

    /// <summary>
    /// The deadline is now in UTC plus the span, e.g. a 4-hour span at 10:00 UTC gives 14:00 UTC;
    /// the dialog stays open on failure so the user can pick again.
    /// </summary>
    private async Task OnDeferIn(TimeSpan span)
    {
        await Run(() => Lifecycle.DeferAsync(Aggregate.AggregateKey, DateTime.UtcNow.Add(span)));
        if (_lastError is null) { _showDefer = false; }
    }

    // Resolve / Reject capture an optional note inline in a dialog, then
    // record it via IUiInboxLifecycleService.ResolveAsync so the activity
    // trail explains the outcome. Opening one closes the comment dialog.
    private bool _showResolve;
    private string _resolveNote = string.Empty;
    private bool _showReject;
    private string _rejectReason = string.Empty;

    /// <summary>
    /// Opening resolve closes reject, comment and defer, so only one of these dialogs is shown at a
    /// time.
    /// </summary>
    private void ToggleResolve()
    {
        _showResolve = !_showResolve;
        _lastError = null;
        if (_showResolve) { _showReject = false; _showComment = false; _showDefer = false; }
    }

    /// <summary>
    /// Also called after a successful resolve, so reopening the dialog starts with an empty note.
    /// </summary>
    private void CancelResolve()
    {
        _showResolve = false;
        _resolveNote = string.Empty;
    }

    private async Task OnResolveConfirm()
    {
        // A blank or whitespace-only note is sent as null, not as an empty string.
        var note = _resolveNote.Trim();
        await Run(() => Lifecycle.ResolveAsync(
            Aggregate.AggregateKey,
            UiInboxResolution.Completed,
            note.Length == 0 ? null : note));
        // On failure the dialog and the typed note stay as they are, so the user can retry.
        if (_lastError is null) { CancelResolve(); }
    }

    private async Task OnResolveKeyDown(KeyboardEventArgs e)
    {
        if (e.Key == "Enter" && (e.CtrlKey || e.MetaKey))
        {
            await OnResolveConfirm();
        }
    }

    private void ToggleReject()
    {
        _showReject = !_showReject;
        _lastError = null;
        if (_showReject) { _showResolve = false; _showComment = false; _showDefer = false; }
    }

    private void CancelReject()
    {
        _showReject = false;
        _rejectReason = string.Empty;
    }

    /// <summary>
    /// Rejecting goes through the same ResolveAsync call as resolving, with the Rejected resolution
    /// instead of Completed.
    /// </summary>
    private async Task OnRejectConfirm()
    {
        var reason = _rejectReason.Trim();
        await Run(() => Lifecycle.ResolveAsync(
            Aggregate.AggregateKey,
            UiInboxResolution.Rejected,
            reason.Length == 0 ? null : reason));
        if (_lastError is null) { CancelReject(); }
    }

    private async Task OnRejectKeyDown(KeyboardEventArgs e)
    {
        if (e.Key == "Enter" && (e.CtrlKey || e.MetaKey))
        {
            await OnRejectConfirm();
        }
    }

    /// <summary>
    /// Reopens with a fixed reason text; the user cannot enter one here.
    /// </summary>
    private async Task OnReopen()
    {
        await Run(() => Lifecycle.ReopenAsync(Aggregate.AggregateKey, "manually reopened"));
    }

    /// <summary>
    /// De-escalation is an EscalateAsync call one level down, floored at zero (level 2 becomes 1,
    /// level 0 stays 0), with no directive.
    /// </summary>
    private async Task OnDeescalate()
    {
        await Run(() => Lifecycle.EscalateAsync(
            Aggregate.AggregateKey,
            Math.Max(0, Aggregate.EscalationLevel - 1),
            null));
    }

    private void ToggleComment()
    {
        _showComment = !_showComment;
        _lastError = null;
        // Opening the comment dialog closes defer and reject and requests focus for the textarea
        // after the next render.
        if (_showComment)
        {
            _showDefer = false;
            _showReject = false;
            _focusCommentPending = true;
        }
    }

    private void CancelComment()
    {
        _showComment = false;
        _commentText = string.Empty;
    }

    private async Task OnComment()
    {
        var text = _commentText.Trim();
        // An empty or whitespace-only comment is ignored silently: no service call and no error.
        if (text.Length == 0)
        {
            return;
        }

        await Run(() => Lifecycle.CommentAsync(Aggregate.AggregateKey, text));
        if (_lastError is null)
        {
            _commentText = string.Empty;
            _showComment = false;
        }
    }

    // --- Escalate dialog --------------------------------------------------

    private async Task ToggleEscalate()
    {
        // Closing through the toggle keeps the entered fields; only CancelEscalate clears them.
        // Opening reloads the options every time.
        _showEscalate = !_showEscalate;
        _lastError = null;
        if (!_showEscalate) { return; }
        _showComment = false;
        _showDefer = false;
        _showReject = false;
        await LoadEscalateAsync();
    }

    private void CancelEscalate()
    {
        _showEscalate = false;
        _escQuery = _escTargetId = _escTargetLabel = _escPriorityId = _escNote = string.Empty;
        ResetRecipient();
    }

    /// <summary>Clear the assignee selection/search (container changed).</summary>
    private void ResetRecipient()
    {
        _escRecipientQuery = _escRecipientId = _escRecipientLabel = string.Empty;
        _escRecipients = Array.Empty<UiEscalationTarget>();
        _recipientsAvailable = false;
    }

    /// <summary>
    /// Failures here set _lastError, unlike the reload helpers below, which only log and fall back
    /// to empty lists.
    /// </summary>
    private async Task LoadEscalateAsync()
    {
        _escBusy = true;
        try
        {
            _escChannels = await Escalation.ListChannelsAsync(Aggregate.AggregateKey);
            // An empty channel list leaves the current key unchanged.
            if (_escChannels.Count > 0 && !_escChannels.Any(c => c.Key == _escChannel))
            {
                _escChannel = _escChannels[0].Key;
            }
            await ReloadChannelOptions();
        }
        catch (Exception ex)
        {
            _lastError = ex.Message;
            Logger.LogWarning(ex, "Escalate options load failed for {Key}", Aggregate?.AggregateKey);
        }
        finally
        {
            _escBusy = false;
        }
    }

    private async Task OnEscChannelChanged(ChangeEventArgs e)
    {
        // Target, query, priority and recipient are cleared because they belong to the previous
        // channel.
        _escChannel = e.Value?.ToString() ?? "gf";
        _escTargetId = _escTargetLabel = _escQuery = string.Empty;
        _escPriorityId = string.Empty;
        ResetRecipient();
        await ReloadChannelOptions();
    }

    /// <summary>
    /// Pick a project/repo/channel, then load its assignable people. The
    /// assignee column only appears when the channel returns any.
    /// </summary>
    private async Task SelectContainer(string id, string label)
    {
        // An empty id acts as a deselect: the recipient state is cleared and no search runs.
        _escTargetId = id;
        _escTargetLabel = label;
        ResetRecipient();
        if (string.IsNullOrEmpty(id))
        {
            return;
        }
        await ReloadRecipients();
        // The recipient query was just reset, so this count comes from an unfiltered search; later
        // filtered searches leave the column visible even when they match nothing.
        _recipientsAvailable = _escRecipients.Count > 0;
    }

    private async Task ClearContainer()
    {
        _escTargetId = _escTargetLabel = string.Empty;
        ResetRecipient();
        // Targets are searched again with the current query so the full container list returns.
        await ReloadTargets();
    }

    private void SelectRecipient(string id, string label)
    {
        _escRecipientId = id;
        _escRecipientLabel = label;
    }

    /// <summary>
    /// Re-runs the people search with the current recipient query after the selection is cleared.
    /// </summary>
    private async Task ClearRecipient()
    {
        _escRecipientId = _escRecipientLabel = string.Empty;
        await ReloadRecipients();
    }

    private async Task ReloadChannelOptions()
    {
        // Targets load before priorities; a priority failure leaves an empty list and a log entry
        // but no _lastError.
        await ReloadTargets();
        try
        {
            _escPriorities = await Escalation.GetPrioritiesAsync(_escChannel, Aggregate.AggregateKey);
        }
        catch (Exception ex)
        {
            _escPriorities = Array.Empty<UiEscalationPriority>();
            Logger.LogWarning(ex, "Escalate priorities load failed for {Key}", Aggregate?.AggregateKey);
        }
    }

    private async Task ReloadTargets()
    {
        try
        {
            _escTargets = await Escalation.SearchTargetsAsync(_escChannel, Aggregate.AggregateKey, _escQuery);
        }
        catch (Exception ex)
        {
            // With an empty list, TargetsCaption shows "Type to search." or the no-match text.
            _escTargets = Array.Empty<UiEscalationTarget>();
            Logger.LogWarning(ex, "Escalate target search failed for {Key}", Aggregate?.AggregateKey);
        }
    }

    private async Task ReloadRecipients()
    {
        // Without a container there is nothing to search, so the list is emptied.
        if (string.IsNullOrEmpty(_escTargetId))
        {
            _escRecipients = Array.Empty<UiEscalationTarget>();
            return;
        }
        try
        {
            _escRecipients = await Escalation.SearchRecipientsAsync(
                _escChannel, Aggregate.AggregateKey, _escTargetId, _escRecipientQuery);
        }
        catch (Exception ex)
        {
            _escRecipients = Array.Empty<UiEscalationTarget>();
            Logger.LogWarning(ex, "Escalate recipient search failed for {Key}", Aggregate?.AggregateKey);
        }
    }

    private async Task OnEscalateSubmit()
    {
        // Blank fields become null and the note is trimmed.
        var directive = new UiEscalationDirective(
            _escChannel,
            string.IsNullOrWhiteSpace(_escTargetId) ? null : _escTargetId,
            string.IsNullOrWhiteSpace(_escPriorityId) ? null : _escPriorityId,
            string.IsNullOrWhiteSpace(_escNote) ? null : _escNote.Trim(),
            // Recipient only rides along when a container is chosen — a bare
            // person with no container means nothing.
            string.IsNullOrWhiteSpace(_escTargetId) || string.IsNullOrWhiteSpace(_escRecipientId) ? null : _escRecipientId);
        // E.g. level 1 is escalated to 2.
        var newLevel = Aggregate.EscalationLevel + 1;

        // Run catches every exception, so the reset after it is always reached.
        _escBusy = true;
        await Run(() => Lifecycle.EscalateAsync(Aggregate.AggregateKey, newLevel, directive));
        _escBusy = false;

        // Success closes the dialog and clears all its fields; on failure they stay for a retry.
        if (_lastError is null) { CancelEscalate(); }
    }

    private async Task Run(Func<Task> op)
    {
        _busy = true;
        // Clears any stale error so that after the await, _lastError reflects only this operation.
        _lastError = null;
        try
        {
            await op();
            // OnChanged is raised only after the operation succeeds.
            await OnChanged.InvokeAsync();
        }
        catch (Exception ex)
        {
            // The exception message is shown to the user as is, and the full exception is logged.
            _lastError = ex.Message;
            Logger.LogWarning(ex, "Inbox lifecycle action failed for {AggregateKey}", Aggregate?.AggregateKey);
        }
        finally
        {
            _busy = false;
        }
    }
}
