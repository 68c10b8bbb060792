/*
 * Answers "inbox.detail" sync intents. It reads the JSON ask and checks it, then loads the item,
 * its timeline, its audit events and its workflow cases under the configured command actor's
 * scope. It sends the result back as an "inbox.detail.result" intent with the same command id and
 * origin. Rejections and any exception thrown inside the fetch block are answered through
 * ReportAsync with found set to false and a message, so the asker still gets a reply. Each list is
 * fetched with one row beyond Limit, so the answer can say when it was cut short.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

using ValraVan.Application.Abstractions.Inbox;
using ValraVan.Application.Audit;
using ValraVan.Plugin.Abstractions;
using ValraVan.Plugin.Abstractions.Consent;

using Microsoft.Extensions.Options;

using Dispatch.IO;

using Microsoft.Extensions.Logging;

namespace ValraVan.Infrastructure.Sync;

/// <summary>
/// Answers a detail request from the instance that handles the actor's
/// commands. The ask carries the item id and the aggregate key. The answer is
/// the most recent slice of the aggregate (bounded) and recent audit events
/// concerning it.
/// </summary>
public sealed class InboxDetailSyncHandler(
    IInboxService inbox,
    IAuditLogger audit,
    ISyncAppender appender,
    IOptions<SyncCommandActorOptions> actor,
    ILogger<InboxDetailSyncHandler> logger,
    IInboxThreadWorkflows? workflows = null) : ISyncIntentHandler
{
    public const string IntentKind = "inbox.detail";
    public const string ResultKind = "inbox.detail.result";

    /// <summary>
    /// Caps each returned list. Queries ask for Limit + 1 rows, so 51 timeline rows become 50
    /// entries with TimelineTruncated set to true, while exactly 50 give false.
    /// </summary>
    private const int Limit = 50;

    public string Kind => IntentKind;

    public async Task HandleAsync(SyncIntent intent, string origin, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(intent);

        // Without a configured actor there is no user or tenant to build the scope from, so the
        // handler replies with an explanation instead of querying.
        if (!actor.Value.Configured)
        {
            await ReportAsync(intent, origin, null,
                "This instance accepts no commands: Sync:CommandActor is unset.", cancellationToken).ConfigureAwait(false);
            return;
        }

        Ask? ask;
        try
        {
            // A JsonException is turned into null, so a malformed payload gets the same "not
            // readable" reply as a payload with no itemId.
            ask = JsonSerializer.Deserialize<Ask>(intent.Payload, SyncIntent.Json);
        }
        catch (JsonException)
        {
            ask = null;
        }

        if (ask is null || string.IsNullOrWhiteSpace(ask.ItemId))
        {
            await ReportAsync(intent, origin, null, "The request was not readable.", cancellationToken).ConfigureAwait(false);
            return;
        }

        // Every query below runs as the configured command actor, whatever instance the intent
        // came from.
        ScopeContext scope = ScopeContext.FromAuthenticated(
            actor.Value.UserId,
            actor.Value.TenantId);

        try
        {
            // An item id that is not a Guid gets its own reply instead of reaching the inbox
            // query.
            if (!Guid.TryParse(ask.ItemId, out Guid aggregateId))
            {
                await ReportAsync(intent, origin, null, "That item id is not readable.", cancellationToken).ConfigureAwait(false);
                return;
            }

            InboxItem? head = await inbox.GetByIdAsync(scope, aggregateId, cancellationToken).ConfigureAwait(false);
            if (head is null)
            {
                await ReportAsync(intent, origin, null, "That item is not on this instance.", cancellationToken).ConfigureAwait(false);
                return;
            }

            // Fetch one extra row to know whether the slice is cut off, rather
            // than silently presenting a window as the whole aggregate.
            IReadOnlyList<InboxItem> timeline = await inbox
                .GetTimelineAsync(scope, aggregateId, Limit + 1, cancellationToken).ConfigureAwait(false);

            // With no aggregate key, the audit and workflow lists are empty rather than queried.
            IReadOnlyList<AuditEvent> auditRows = string.IsNullOrWhiteSpace(ask.AggregateKey)
                ? []
                : await audit.GetByResourceAsync(
                    "inbox-aggregate", ask.AggregateKey, null, null, Limit + 1, cancellationToken).ConfigureAwait(false);

            // The workflows service is optional, and a null service yields an empty list. This
            // call takes no row limit, so Take trims the result and Count sets the flag.
            IReadOnlyList<InboxThreadWorkflow> cases = workflows is null || string.IsNullOrWhiteSpace(ask.AggregateKey)
                ? []
                : await workflows.ListForThreadAsync(actor.Value.TenantId, ask.AggregateKey, cancellationToken)
                    .ConfigureAwait(false);

            // Each list keeps at most Limit items, and its flag is true only when the query
            // returned more than that.
            var answer = new Answer(
                ask.ItemId,
                timeline.Take(Limit).Select(Entry).ToList(),
                timeline.Count > Limit,
                auditRows.Take(Limit).Select(Record).ToList(),
                auditRows.Count > Limit,
                cases.Take(Limit).Select(Case).ToList(),
                cases.Count > Limit);
            await ReportAsync(intent, origin, answer, null, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // ask is non-null here, because the null case returned before the try.
            logger.LogWarning(ex, "Could not read the detail for inbox item {ItemId}", ask.ItemId);
            await ReportAsync(intent, origin, null, "This instance could not read that item's history.",
                cancellationToken).ConfigureAwait(false);
        }
    }

    private static TimelineEntry Entry(InboxItem item)
        => new(item.Id, item.Title, item.Summary, item.Source, item.ContentType, item.CreatedAt);

    private static AuditRecord Record(AuditEvent e)
        => new(e.Timestamp, e.ActorId, e.Action.ToString(), e.Operation, e.Description, e.Outcome.ToString());

    /// <summary>
    /// Joins key and version with "@", so key "review" at version 3 becomes "review@3".
    /// </summary>
    private static WorkflowEntry Case(InboxThreadWorkflow c)
        => new(c.Id, $"{c.DefinitionKey}@{c.DefinitionVersion}", c.Status, c.StartedAt, c.LastEventAt,
            c.TokenCount, c.SuspendedCount, c.FailureReason);

    private async Task ReportAsync(SyncIntent intent, string origin, Answer? answer, string? detail, CancellationToken ct)
    {
        // The result reuses the request's CommandId so the asker can match the reply. found is
        // true only when an answer is given, and on success detail is null.
        SyncIntent result = new(
            ResultKind,
            1,
            intent.CommandId,
            JsonSerializer.SerializeToElement(new { found = answer is not null, detail, answer }, SyncIntent.Json),
            origin);

        // A false return is only logged and not retried, so the asker never receives that reply.
        if (!await appender.AppendAsync(result, ct).ConfigureAwait(false))
        {
            logger.LogWarning("Could not append the detail for request {CommandId}; the asker will not see it.", intent.CommandId);
        }
    }

    /// <summary>
    /// The detail asked for, keyed by <see cref="ItemId"/>.
    /// </summary>
    private sealed record Answer(
        string ItemId,
        IReadOnlyList<TimelineEntry> Timeline,
        bool TimelineTruncated,
        IReadOnlyList<AuditRecord> Audit,
        bool AuditTruncated,
        IReadOnlyList<WorkflowEntry> Workflows,
        bool WorkflowsTruncated);

    /// <summary>
    /// A flattened copy of the InboxItem fields sent to the asker.
    /// </summary>
    private sealed record TimelineEntry(
        string Id,
        string Title,
        string Summary,
        string Source,
        string ContentType,
        DateTime CreatedAt);

    /// <summary>
    /// A workflow case on the thread.
    /// </summary>
    private sealed record WorkflowEntry(
        string Id,
        string Definition,
        string Status,
        DateTime StartedAt,
        DateTime LastEventAt,
        int TokenCount,
        int SuspendedCount,
        string FailureReason);

    /// <summary>
    /// Action and Outcome are carried as the string forms of the audit event's values. Actor may be
    /// null.
    /// </summary>
    private sealed record AuditRecord(
        DateTime At,
        string? Actor,
        string Action,
        string Operation,
        string Description,
        string Outcome);

    /// <summary>
    /// The ask. Carries both the item id and the aggregate key.
    /// </summary>
    private sealed record Ask(
        [property: JsonPropertyName("itemId")] string ItemId,
        [property: JsonPropertyName("aggregateKey")] string AggregateKey);
}
