/*
 * Handles the point-of-view sync intent. It reads an inbox item id from the payload and loads the
 * item under a scope built from the configured command actor. It then asks the agent for its view
 * and appends a result intent with the request's command id and origin. As in the knowledge
 * handler, each ending except cancellation and a null intent makes one append attempt, carrying
 * found, a detail and the answer.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using ValraVan.Application.Abstractions.Inbox;
using ValraVan.Plugin.Abstractions;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace ValraVan.Infrastructure.Sync;

/// <summary>
/// Answers a replica's request for the agent's point of view on an inbox item
/// (<c>inbox.pov</c> → <c>inbox.pov.result</c>), keyed by the request's command id.
/// </summary>
public sealed class InboxPovSyncHandler(
    IInboxService inbox,
    IInboxAgentPov pov,
    ISyncAppender appender,
    IOptions<SyncCommandActorOptions> actor,
    ILogger<InboxPovSyncHandler> logger) : ISyncIntentHandler
{
    public const string IntentKind = "inbox.pov";
    public const string ResultKind = "inbox.pov.result";

    /// <summary>Builds the handler from the request's services.</summary>
    public static ISyncIntentHandler Create(IServiceProvider sp) => new InboxPovSyncHandler(
        sp.GetRequiredService<IInboxService>(),
        sp.GetRequiredService<IInboxAgentPov>(),
        sp.GetRequiredService<ISyncAppender>(),
        sp.GetRequiredService<IOptions<SyncCommandActorOptions>>(),
        sp.GetRequiredService<ILogger<InboxPovSyncHandler>>());

    public string Kind => IntentKind;

    public async Task HandleAsync(SyncIntent intent, string origin, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(intent);
        // The actor's user and tenant are what the scope below is built from, so an unconfigured
        // actor is refused before the payload is read.
        if (!actor.Value.Configured)
        {
            await ReportAsync(intent, origin, null, "This instance accepts no commands: Sync:CommandActor is unset.", cancellationToken).ConfigureAwait(false);
            return;
        }

        Ask? ask;
        try { ask = JsonSerializer.Deserialize<Ask>(intent.Payload, SyncIntent.Json); }
        catch (JsonException) { ask = null; }
        // The id must parse as a Guid, so a missing, empty or non-Guid id ends as unreadable, just
        // like malformed JSON.
        if (ask is null || !Guid.TryParse(ask.ItemId, out var itemId))
        {
            await ReportAsync(intent, origin, null, "The request was not readable.", cancellationToken).ConfigureAwait(false);
            return;
        }

        try
        {
            // The item is fetched as the actor's user within the actor's tenant.
            var scope = ScopeContext.FromAuthenticated(actor.Value.UserId, actor.Value.TenantId);
            var item = await inbox.GetByIdAsync(scope, itemId, cancellationToken).ConfigureAwait(false);
            // Whenever the fetch returns null in that scope, the request is answered as an item
            // not on this instance.
            if (item is null)
            {
                await ReportAsync(intent, origin, null, "That item is not on this instance.", cancellationToken).ConfigureAwait(false);
                return;
            }

            // The tenant is passed again explicitly, alongside the item.
            var answer = await pov.AskAsync(item, actor.Value.TenantId, cancellationToken).ConfigureAwait(false);
            // found is true whenever an answer comes back, even one that carries an Error; that
            // Error becomes the detail.
            await ReportAsync(intent, origin, answer, answer.Error, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Logs the ItemId string as received; cancellation skips this branch and propagates
            // without a result.
            logger.LogWarning(ex, "Could not ask the agent about inbox item {ItemId}", ask.ItemId);
            await ReportAsync(intent, origin, null, "This instance could not ask the agent.", cancellationToken).ConfigureAwait(false);
        }
    }

    private async Task ReportAsync(SyncIntent intent, string origin, InboxPovResult? answer, string? detail, CancellationToken ct)
    {
        // Same shape as the knowledge result: version 1, the request's CommandId, and origin
        // passed back unchanged.
        var result = new SyncIntent(ResultKind, 1, intent.CommandId,
            JsonSerializer.SerializeToElement(new { found = answer is not null, detail, answer }, SyncIntent.Json), origin);
        // A failed append is only logged, and no exception reaches the caller.
        if (!await appender.AppendAsync(result, ct).ConfigureAwait(false))
            logger.LogWarning("Could not append the point of view for request {CommandId}; the asker will not see it.", intent.CommandId);
    }

    /// <summary>
    /// A single pinned camelCase field, read as a string and then parsed as a Guid above.
    /// </summary>
    private sealed record Ask([property: JsonPropertyName("itemId")] string ItemId);
}
