using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Options;
using ValraVan.Infrastructure.Sync;
using ValraVan.UI.Abstractions.Services;

namespace ValraVan.Api.Services;

/// <summary>
/// Applies an <c>inbox.operation</c> intent: runs the inbox item's runtime operation (the one the
/// intent names, else the item's suggested one) as the configured sync command actor, and appends
/// the outcome as <c>inbox.operation.result</c>. The committed intent is the checkpoint, so an apply
/// that did not land is redone when the intents are replayed.
/// </summary>
public sealed class InboxOperationSyncHandler : ISyncIntentHandler
{
    public const string IntentKind = "inbox.operation";
    public const string OutcomeKind = "inbox.operation.result";

    private readonly IUiInboxService _inbox;
    private readonly ISyncAppender _appender;
    private readonly IOptions<SyncCommandActorOptions> _actor;
    private readonly ILogger<InboxOperationSyncHandler> _logger;

    public InboxOperationSyncHandler(
        IUiInboxService inbox, ISyncAppender appender, IOptions<SyncCommandActorOptions> actor, ILogger<InboxOperationSyncHandler> logger)
    {
        _inbox = inbox;
        _appender = appender;
        _actor = actor;
        _logger = logger;
    }

    public string Kind => IntentKind;

    public async Task HandleAsync(SyncIntent intent, string origin, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(intent);
        // An unset actor still appends a failed outcome, so the asker sees the reason instead of
        // silence.
        if (!_actor.Value.Configured)
        {
            await ReportAsync(intent, false, "This instance accepts no commands: Sync:CommandActor is unset.", cancellationToken).ConfigureAwait(false);
            return;
        }

        Body? body;
        try
        {
            // Malformed JSON is handled the same way as a body without an item id.
            body = JsonSerializer.Deserialize<Body>(intent.Payload, SyncIntent.Json);
        }
        catch (JsonException)
        {
            body = null;
        }

        // A missing itemId deserializes to Guid.Empty, so it counts as unreadable.
        if (body is null || body.ItemId == Guid.Empty)
        {
            await ReportAsync(intent, false, "The command was not readable.", cancellationToken).ConfigureAwait(false);
            return;
        }

        try
        {
            // Runs as the configured actor and tenant, never as the origin, which is only logged.
            // A null Operation is passed through unchanged.
            var result = await _inbox.ExecuteOperationAsync(
                body.ItemId.ToString(), _actor.Value.UserId, _actor.Value.TenantId, body.Operation, cancellationToken).ConfigureAwait(false);
            _logger.LogInformation("Inbox operation on {ItemId} asked for by {Origin}: success={Success}.", body.ItemId, origin, result.Success);
            // A success reports result.Message and a failure reports result.Error.
            await ReportAsync(intent, result.Success, result.Success ? result.Message : result.Error, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "Inbox operation on {ItemId} from {Origin} failed.", body.ItemId, origin);
            // The exception message goes back to the asker. Cancellation is not caught, so no
            // outcome is appended for it.
            await ReportAsync(intent, false, ex.Message, cancellationToken).ConfigureAwait(false);
        }
    }

    private async Task ReportAsync(SyncIntent intent, bool ok, string? detail, CancellationToken ct)
    {
        // The outcome reuses the intent's CommandId so the asker can match it to the command. If
        // the append fails, it is only logged, not thrown.
        if (!await _appender.AppendAsync(
                new SyncIntent(OutcomeKind, 1, intent.CommandId, JsonSerializer.SerializeToElement(new { ok, detail }, SyncIntent.Json)),
                ct).ConfigureAwait(false))
        {
            _logger.LogWarning("Could not append the outcome for command {CommandId}; the asker will not see it.", intent.CommandId);
        }
    }

    private sealed record Body(
        [property: JsonPropertyName("itemId")] Guid ItemId,
        [property: JsonPropertyName("operation")] string? Operation = null);
}
