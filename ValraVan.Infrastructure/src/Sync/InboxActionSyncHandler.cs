/*
 * Carries out an inbox action that arrives as a sync intent and appends an outcome intent that
 * reuses the command's id. HandleAsync first checks that a command actor is configured, then reads
 * the JSON payload and runs the action under that actor's scope. ApplyAsync sends simple actions
 * to the inbox service. Thread actions (escalate, de-escalate, reopen, comment) load the aggregate
 * named in the command and go to the lifecycle service. Every path that gets past the null check
 * ends in a ReportAsync call. A failed result whose item no longer exists on this instance also
 * appends a retraction.
 */
using System.Text.Json;
using ValraVan.Application.Abstractions.Inbox;
using ValraVan.Domain.Inbox;
using ValraVan.Plugin.Abstractions;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace ValraVan.Infrastructure.Sync;

/// <summary>
/// Applies an inbox action that a device or peer sent as a sync command, and
/// reports the outcome back as its own sync intent.
/// </summary>
public sealed class InboxActionSyncHandler : ISyncIntentHandler
{
    /// <summary>
    /// The value returned by Kind, so this is the intent kind that reaches this handler.
    /// </summary>
    public const string IntentKind = "inbox.action";
    /// <summary>
    /// The kind of the intent that ReportAsync appends for every command it answers.
    /// </summary>
    public const string OutcomeKind = "inbox.action.result";

    private readonly IInboxService _inbox;
    private readonly IInboxLifecycleService _lifecycle;
    private readonly IInboxAggregateStore _aggregates;
    private readonly ISyncAppender _appender;
    /// <summary>
    /// Gives Configured, UserId and TenantId, which HandleAsync reads from Value on each call
    /// rather than once in the constructor.
    /// </summary>
    private readonly IOptions<SyncCommandActorOptions> _actor;
    private readonly ILogger<InboxActionSyncHandler> _logger;

    public InboxActionSyncHandler(
        IInboxService inbox, IInboxLifecycleService lifecycle,
        IInboxAggregateStore aggregates,
        ISyncAppender appender, IOptions<SyncCommandActorOptions> actor,
        ILogger<InboxActionSyncHandler> logger)
    {
        _inbox = inbox;
        _lifecycle = lifecycle;
        _aggregates = aggregates;
        _appender = appender;
        _actor = actor;
        _logger = logger;
    }

    /// <summary>
    /// Matches IntentKind, so commands of kind "inbox.action" come here.
    /// </summary>
    public string Kind => IntentKind;

    public async Task HandleAsync(SyncIntent intent, string? origin, CancellationToken cancellationToken)
    {
        // A null intent throws before anything is reported, because there is no CommandId to
        // answer.
        ArgumentNullException.ThrowIfNull(intent);

        // Checked before the payload is parsed, so an unconfigured instance rejects every command
        // the same way, readable or not.
        if (!_actor.Value.Configured)
        {
            await ReportAsync(intent, ok: false, "This instance accepts no commands: Sync:CommandActor is unset.", false, cancellationToken).ConfigureAwait(false);
            return;
        }

        Body? body;
        try
        {
            // Malformed JSON is treated the same as a missing body and falls into the "not
            // readable" report below.
            body = JsonSerializer.Deserialize<Body>(intent.Payload, SyncIntent.Json);
        }
        catch (JsonException)
        {
            body = null;
        }

        // A body with an all-zero item id or a blank action, such as "  ", is refused before any
        // service is called.
        if (body is null || body.ItemId == Guid.Empty || string.IsNullOrWhiteSpace(body.Action))
        {
            await ReportAsync(intent, ok: false, "The command was not readable.", false, cancellationToken).ConfigureAwait(false);
            return;
        }

        // A peer has no user, so the configured command actor runs it.
        var scope = ScopeContext.FromAuthenticated(_actor.Value.UserId, _actor.Value.TenantId);

        // Any exception other than cancellation, including an unknown action or a missing thread,
        // becomes a failed report carrying ex.Message. Cancellation propagates with no report.
        try
        {
            var result = await ApplyAsync(scope, body, cancellationToken).ConfigureAwait(false);

            // A failure on an item this instance no longer has is retracted, so the
            // device that still holds the row drops it.
            _logger.LogInformation("Inbox {Action} on {ItemId} asked for by {Origin}: success={Success}.",
                body.Action, body.ItemId, origin, result.Success);

            // The outcome is appended before any retraction is tried, so the asker gets an answer
            // even if the retraction fails.
            await ReportAsync(intent, result.Success, result.Error, result.AlreadyInTargetStatus, cancellationToken)
                .ConfigureAwait(false);

            // Only a failed result that comes back from ApplyAsync leads to a retraction check.
            // Thrown failures go to the catch and never retract.
            if (!result.Success)
            {
                await RetractIfGoneAsync(intent, scope, body, cancellationToken).ConfigureAwait(false);
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "Inbox {Action} on {ItemId} from {Origin} failed.",
                body.Action, body.ItemId, origin);
            await ReportAsync(intent, ok: false, ex.Message, false, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Gone-gone is retracted. A failure for another reason is reported and the
    /// row stays, because somebody should look at what has failed.
    /// </summary>
    private async Task RetractIfGoneAsync(
        SyncIntent intent, ScopeContext scope, Body body, CancellationToken ct)
    {
        // A retraction is only sent when the intent names a target origin. A lookup that still
        // finds the item means the failure had another cause, so nothing is retracted.
        if (string.IsNullOrEmpty(intent.TargetOrigin)) return;

        try
        {
            if (await _inbox.GetByIdAsync(scope, body.ItemId, ct).ConfigureAwait(false) is not null) return;

            // The retraction uses the item id as its id and sends only the itemId in its payload.
            // Failures here are logged and swallowed, because the outcome has already been
            // reported.
            var appended = await _appender.AppendAsync(
                new SyncIntent(
                    "inbox.item.retracted", 1,
                    body.ItemId.ToString(),
                    JsonSerializer.SerializeToElement(new { itemId = body.ItemId }, SyncIntent.Json)),
                ct).ConfigureAwait(false);

            _logger.LogInformation(
                "Retracted {ItemId}: it is not on this instance and a device still holds it (appended={Appended}).",
                body.ItemId, appended);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "Could not retract the missing row {ItemId}", body.ItemId);
        }
    }

    /// <summary>
    /// The action is lower-cased first, so "Approve" and "APPROVE" both match "approve". A missing
    /// OtpCode is passed to approve as an empty string, and an unmatched action throws.
    /// </summary>
    private async Task<InboxActionResult> ApplyAsync(ScopeContext scope, Body b, CancellationToken ct) => b.Action.ToLowerInvariant() switch
    {
        "approve" => await _inbox.ApproveAsync(scope, b.ItemId, b.OtpCode ?? "", ct).ConfigureAwait(false),
        "reject" => await _inbox.RejectAsync(scope, b.ItemId, b.Note, ct).ConfigureAwait(false),
        "defer" => await _inbox.DeferAsync(scope, b.ItemId, b.Note, ct).ConfigureAwait(false),
        "ack" or "acknowledge" => await _inbox.AcknowledgeAsync(scope, b.ItemId, ct).ConfigureAwait(false),
        "resolve" => await _inbox.ResolveAsync(scope, b.ItemId, new ResolveRequest { Notes = b.Note }, ct).ConfigureAwait(false),
        "escalate" => await EscalateAsync(scope, b, ct).ConfigureAwait(false),
        "deescalate" => await DeescalateAsync(scope, b, ct).ConfigureAwait(false),
        "reopen" => await ReopenAsync(scope, b, ct).ConfigureAwait(false),
        "comment" => await CommentAsync(scope, b, ct).ConfigureAwait(false),
        _ => throw new InvalidOperationException($"'{b.Action}' is not an inbox action."),
    };

    /// <summary>
    /// Raises the thread's stored level by one. For example, a thread at level 2 is escalated to 3.
    /// </summary>
    private async Task<InboxActionResult> EscalateAsync(ScopeContext scope, Body b, CancellationToken ct)
    {
        // Fails by throwing if the command names no thread or the tenant has no aggregate with
        // that key.
        var thread = await HeldThreadAsync(scope, b, "escalate", ct).ConfigureAwait(false);
        var key = thread.AggregateKey;
        var next = thread.Lifecycle.EscalationLevel + 1;

        // With no channel chosen on the device the escalation carries no directive.
        var directive = string.IsNullOrWhiteSpace(b.Channel)
            ? null
            : new EscalationDirective(b.Channel!, Blank(b.Target), Blank(b.Priority), Blank(b.Note), null, Blank(b.Recipient));

        // The fifth directive argument is always null here. The other optional parts become null
        // when blank.
        await _lifecycle.EscalateAsync(key, next, directive, scope, ct).ConfigureAwait(false);
        return new InboxActionResult { Success = true };
    }

    /// <summary>
    /// Trims values and turns blank ones into null. For example, " sms " becomes "sms" and "   "
    /// becomes null.
    /// </summary>
    private static string? Blank(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    private async Task<InboxActionResult> DeescalateAsync(ScopeContext scope, Body b, CancellationToken ct)
    {
        var thread = await HeldThreadAsync(scope, b, "de-escalate", ct).ConfigureAwait(false);
        var key = thread.AggregateKey;
        // Clamped at zero, so level 3 goes to 2 and level 0 stays 0. It reuses EscalateAsync with
        // no directive.
        var prev = Math.Max(0, thread.Lifecycle.EscalationLevel - 1);

        await _lifecycle.EscalateAsync(key, prev, null, scope, ct).ConfigureAwait(false);
        return new InboxActionResult { Success = true };
    }

    private async Task<InboxActionResult> ReopenAsync(ScopeContext scope, Body b, CancellationToken ct)
    {
        var thread = await HeldThreadAsync(scope, b, "reopen", ct).ConfigureAwait(false);
        var key = thread.AggregateKey;
        // A blank note falls back to the fixed reason text.
        var reason = string.IsNullOrWhiteSpace(b.Note) ? "manually reopened" : b.Note!;

        await _lifecycle.ReopenAsync(key, reason, scope, ct).ConfigureAwait(false);
        return new InboxActionResult { Success = true };
    }

    private async Task<InboxActionResult> CommentAsync(ScopeContext scope, Body b, CancellationToken ct)
    {
        // Checked before the thread lookup, so an empty comment fails without reading the store.
        if (string.IsNullOrWhiteSpace(b.Note))
        {
            throw new InvalidOperationException("A comment needs some text.");
        }

        var thread = await HeldThreadAsync(scope, b, "comment", ct).ConfigureAwait(false);
        var key = thread.AggregateKey;

        await _lifecycle.CommentAsync(key, b.Note!, scope, ct).ConfigureAwait(false);
        return new InboxActionResult { Success = true };
    }

    /// <summary>
    /// The thread is named in the command and never re-derived here.
    /// </summary>
    private static string Thread(Body b, string action) =>
        !string.IsNullOrWhiteSpace(b.AggregateKey)
            ? b.AggregateKey!
            : throw new InvalidOperationException($"This item has no thread, so it cannot be {action}d from a device.");

    /// <summary>
    /// Looks up the aggregate by the scope's tenant and the key from the command. If no thread
    /// matches, it throws an exception that HandleAsync reports as a failure.
    /// </summary>
    private async Task<ValraVan.Domain.Inbox.InboxAggregate> HeldThreadAsync(
        ScopeContext scope, Body b, string action, CancellationToken ct)
    {
        // The action word is put into the error message.
        var key = Thread(b, action);
        return await _aggregates.GetByKeyAsync(scope.TenantId, key, ct).ConfigureAwait(false)
               ?? throw new InvalidOperationException($"There is no thread '{key}' to {action}.");
    }

    /// <summary>
    /// Reuses the incoming CommandId so the asker can match the outcome to its command. The payload
    /// carries ok, detail and alreadyDone.
    /// </summary>
    private async Task ReportAsync(SyncIntent intent, bool ok, string? detail, bool alreadyDone, CancellationToken ct)
    {
        // Version is 1: there is exactly one outcome contract.
        if (!await _appender.AppendAsync(
                new SyncIntent(
                    OutcomeKind,
                    Version: 1,
                    intent.CommandId,
                    JsonSerializer.SerializeToElement(new { ok, detail, alreadyDone }, SyncIntent.Json)),
                ct).ConfigureAwait(false))
        {
            // AppendAsync returning false is only logged. HandleAsync goes on as if the report had
            // been sent.
            _logger.LogWarning("Could not append the outcome for command {CommandId}; the asker will not see it.", intent.CommandId);
        }
    }

    /// <summary>
    /// The shape of the command payload, with JSON names fixed by attribute. ItemId and Action are
    /// checked in HandleAsync, and the trailing optional fields default to null when absent.
    /// </summary>
    private sealed record Body(
        [property: System.Text.Json.Serialization.JsonPropertyName("itemId")]      Guid ItemId,
        [property: System.Text.Json.Serialization.JsonPropertyName("action")]      string Action,
        [property: System.Text.Json.Serialization.JsonPropertyName("note")]        string? Note,
        [property: System.Text.Json.Serialization.JsonPropertyName("otpCode")]     string? OtpCode,
        [property: System.Text.Json.Serialization.JsonPropertyName("aggregateKey")] string? AggregateKey,
        // What to escalate to and over, chosen on the user's device. Absent from
        // older commands, in which case the escalation carries no directive.
        [property: System.Text.Json.Serialization.JsonPropertyName("channel")]     string? Channel = null,
        [property: System.Text.Json.Serialization.JsonPropertyName("target")]      string? Target = null,
        [property: System.Text.Json.Serialization.JsonPropertyName("priority")]    string? Priority = null,
        [property: System.Text.Json.Serialization.JsonPropertyName("recipient")]   string? Recipient = null);
}
