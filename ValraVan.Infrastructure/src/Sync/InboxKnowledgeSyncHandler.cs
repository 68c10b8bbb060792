/*
 * Handles one kind of sync intent. It reads a thread key and optional text from the payload, asks
 * the related-knowledge lookup for up to ten matches, and appends a result intent carrying the
 * request's command id and origin. The checks run in order: command actor configured, lookup
 * present, payload readable, then the lookup itself. Every ending except cancellation and a null
 * intent goes through ReportAsync. Each request therefore yields one result attempt: either an
 * answer, or found=false with a detail saying why.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using ValraVan.Application.Abstractions.Inbox;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace ValraVan.Infrastructure.Sync;

/// <summary>
/// Answers a replica's request for the experiences related to an inbox thread
/// (<c>inbox.knowledge</c> → <c>inbox.knowledge.result</c>), keyed by the request's command id.
/// </summary>
public sealed class InboxKnowledgeSyncHandler(
    IInboxRelatedKnowledge? knowledge,
    ISyncAppender appender,
    IOptions<SyncCommandActorOptions> actor,
    ILogger<InboxKnowledgeSyncHandler> logger) : ISyncIntentHandler
{
    public const string IntentKind = "inbox.knowledge";
    public const string ResultKind = "inbox.knowledge.result";
    /// <summary>
    /// Most matches asked of the lookup per request.
    /// </summary>
    private const int Limit = 10;

    /// <summary>Builds the handler; the knowledge lookup is optional, and without it every ask is answered as unavailable.</summary>
    public static ISyncIntentHandler Create(IServiceProvider sp) => new InboxKnowledgeSyncHandler(
        sp.GetService<IInboxRelatedKnowledge>(),
        sp.GetRequiredService<ISyncAppender>(),
        sp.GetRequiredService<IOptions<SyncCommandActorOptions>>(),
        sp.GetRequiredService<ILogger<InboxKnowledgeSyncHandler>>());

    public string Kind => IntentKind;

    public async Task HandleAsync(SyncIntent intent, string origin, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(intent);
        // Checked first, so an instance without a command actor refuses even when it has a lookup.
        if (!actor.Value.Configured)
        {
            await ReportAsync(intent, origin, null, "This instance accepts no commands: Sync:CommandActor is unset.", cancellationToken).ConfigureAwait(false);
            return;
        }
        // The lookup comes from GetService and can be absent; such an instance answers every
        // request with this detail.
        if (knowledge is null)
        {
            await ReportAsync(intent, origin, null, "This instance has no knowledge lookup.", cancellationToken).ConfigureAwait(false);
            return;
        }

        Ask? ask;
        // Malformed JSON is caught and treated like a null payload, so both end in the same
        // unreadable report.
        try { ask = JsonSerializer.Deserialize<Ask>(intent.Payload, SyncIntent.Json); }
        catch (JsonException) { ask = null; }
        // A key of only whitespace counts as unreadable, while Text may stay null and is passed to
        // the lookup as is.
        if (ask is null || string.IsNullOrWhiteSpace(ask.AggregateKey))
        {
            await ReportAsync(intent, origin, null, "The request was not readable.", cancellationToken).ConfigureAwait(false);
            return;
        }

        try
        {
            var found = await knowledge.FindForThreadAsync(ask.AggregateKey, ask.Text, Limit, cancellationToken).ConfigureAwait(false);
            // A null result becomes found=false with a detail, and a non-null one is sent with a
            // null detail.
            await ReportAsync(intent, origin, found, found is null ? "Nothing related was found." : null, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Cancellation is excluded by the filter and propagates with no result appended; any
            // other failure is logged and answered with a generic detail.
            logger.LogWarning(ex, "Could not look up knowledge for thread {AggregateKey}", ask.AggregateKey);
            await ReportAsync(intent, origin, null, "This instance could not look that up.", cancellationToken).ConfigureAwait(false);
        }
    }

    private async Task ReportAsync(SyncIntent intent, string origin, InboxKnowledgeResult? answer, string? detail, CancellationToken ct)
    {
        // The result is version 1 of its kind and reuses the request's CommandId, so the asker can
        // pair it with the request; origin goes back unchanged.
        var result = new SyncIntent(ResultKind, 1, intent.CommandId,
            JsonSerializer.SerializeToElement(new { found = answer is not null, detail, answer }, SyncIntent.Json), origin);
        // A failed append is only logged, and the handler still returns normally.
        if (!await appender.AppendAsync(result, ct).ConfigureAwait(false))
            logger.LogWarning("Could not append the knowledge for request {CommandId}; the asker will not see it.", intent.CommandId);
    }

    /// <summary>
    /// The JSON names are pinned here, whatever naming policy SyncIntent.Json carries.
    /// </summary>
    private sealed record Ask(
        [property: JsonPropertyName("aggregateKey")] string AggregateKey,
        [property: JsonPropertyName("text")] string? Text);
}
