using System.Text.Json;
using ValraVan.Application.Abstractions.Inbox;
using ValraVan.Domain.Inbox;
using ValraVan.Plugin.Abstractions;
using ValraVan.Plugin.Abstractions.Webhooks;
using ValraVan.Webhook.Contracts;
using Microsoft.Extensions.Logging;

namespace ValraVan.Plugin.Linear.Webhooks;

/// <summary>
/// Plugin-side handler for every Linear webhook. Per H5b: <c>IPluginWebhookHandler.PluginKey</c>
/// MUST equal the webhook endpoint key so <c>AddPluginWebhookHandlers(assembly)</c>
/// can auto-wire handler→endpoint via reflection.
///
/// Per 0183 Part 2 §B Linear resolves issue- and comment-shaped events to a
/// shared <see cref="InboxAggregate"/> keyed
/// <c>linear:issue:&lt;identifier&gt;</c> (e.g. <c>linear:issue:GRI-42</c>),
/// so all events touching the same issue collapse to one row. The plugin
/// owns BOTH the resolution (<see cref="IInboxAggregateResolver"/>) and the
/// mutation path (<see cref="IInboxAggregateStore"/>) directly.
/// </summary>
public sealed class LinearWebhookHandler : IPluginWebhookHandler
{
    private readonly IInboxProducer _inbox;
    private readonly IInboxAggregateStore _aggregates;
    private readonly IInboxAggregateResolver _resolver;
    private readonly ILogger<LinearWebhookHandler> _logger;

    public LinearWebhookHandler(
        IInboxProducer inbox,
        IInboxAggregateStore aggregates,
        IInboxAggregateResolver resolver,
        ILogger<LinearWebhookHandler> logger)
    {
        _inbox = inbox;
        _aggregates = aggregates;
        _resolver = resolver;
        _logger = logger;
    }

    /// <summary>
    /// Must equal the webhook endpoint key, "linear", or reflection-based wiring will not pair this
    /// handler with its endpoint.
    /// </summary>
    public string PluginKey => "linear";

    public async Task HandleAsync(WebhookEvent evt, CancellationToken ct = default)
    {
        // An empty body returns early, since parsing it would only throw.
        if (evt.RawPayload.Length == 0)
        {
            _logger.LogWarning("Empty Linear webhook payload (delivery {Delivery})", evt.WebhookId);
            return;
        }

        JsonDocument doc;
        try
        {
            doc = JsonDocument.Parse(evt.RawPayload);
        }
        catch (JsonException ex)
        {
            _logger.LogWarning(ex, "Linear webhook payload not valid JSON (delivery {Delivery})", evt.WebhookId);
            return;
        }

        // The document is disposed only after every use of root, because JsonElement values read
        // from a disposed JsonDocument throw.
        using (doc)
        {
            var root = doc.RootElement;

            var entityType = TryString(root, "type");
            var action = TryString(root, "action");

            // First, try to resolve an aggregate for this event.
            var (aggregateKey, snapshot) = ResolveAggregate(root, entityType, action);

            // A null key or null snapshot sends the event down the flat path, where only Project
            // and Cycle produce rows and everything else is dropped.
            if (aggregateKey is null || snapshot is null)
            {
                // Unknown entity type / passive events / parse fallback.
                // Preserve the v0.1 flat-row path for those.
                await EmitFlatFallbackAsync(root, evt, entityType, action, ct);
                return;
            }

            // Exceptions are logged and swallowed, so a store failure never propagates to the
            // webhook caller and the delivery is not retried from here.
            try
            {
                var ctx = new ScopeContext { TenantId = evt.TenantId };
                var aggregate = await _resolver.ResolveAsync(aggregateKey, ctx, snapshot, ct);
                if (aggregate is null)
                {
                    // Nothing matched (e.g. a passive ProjectUpdate), skip.
                    _logger.LogDebug(
                        "Resolver could not produce aggregate for Linear webhook {EntityType}/{Action} (delivery {Delivery})",
                        entityType, action, evt.WebhookId);
                    return;
                }

                // State-change-only events update the snapshot eagerly. The
                // resolver already inserted on first creation; the producer's
                // FilledAt would otherwise stay at fill-time for the lifetime
                // of the aggregate.
                if (entityType == "Issue" && IsStateChangeAction(action))
                {
                    // The snapshot is refreshed before reopen detection and before the child is
                    // attached, so the aggregate row already reflects the new state when the event
                    // is logged under it.
                    await _aggregates.UpdateSnapshotAsync(evt.TenantId, aggregateKey, snapshot, ct);

                    // Reopen detection: the state changed and the new update
                    // transitions to a non-terminal state.
                    if (IsReopenTransition(root))
                    {
                        // Reopen runs only for Issue state-change actions whose updatedFrom
                        // carries stateId and whose new state type is non-terminal.
                        await _aggregates.ReopenAsync(
                            evt.TenantId,
                            aggregateKey,
                            reason: "Linear issue reopened to " + (LatestState(root) ?? "active"),
                            ct);
                    }
                }

                var childDraft = BuildChildDraft(root, evt, entityType, action);
                // A null draft here means the payload lacks data or an identifier; the aggregate
                // has already been resolved and possibly updated, but no child is recorded.
                if (childDraft is null) return;

                var childId = await _aggregates.AttachEventAsync(evt.TenantId, aggregateKey, childDraft, ct);
                _logger.LogInformation(
                    "Linear webhook {EntityType}/{Action} → aggregate {Key} (row {Aggregate}) + child {Child}",
                    entityType, action, aggregateKey, aggregate.Id, childId);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex,
                    "Failed to attach Linear webhook {EntityType}/{Action} to aggregate {Key} (delivery {Delivery})",
                    entityType, action, aggregateKey, evt.WebhookId);
            }
        }
    }

    /// <summary>
    /// Resolves the Linear aggregate key + snapshot for the incoming event,
    /// or <c>(null, null)</c> if it is not issue/comment-shaped or the
    /// payload is missing the required identifier.
    /// </summary>
    private static (string? Key, RemoteSnapshot? Snapshot) ResolveAggregate(
        JsonElement root, string? entityType, string? action)
    {
        // Missing or non-object data yields no key, which routes the event to the flat fallback.
        if (!root.TryGetProperty("data", out var data) ||
            data.ValueKind != JsonValueKind.Object)
        {
            return (null, null);
        }

        string? ident;

        switch (entityType)
        {
            case "Issue":
                ident = TryString(data, "identifier");
                if (string.IsNullOrEmpty(ident)) return (null, null);
                // The key prefix "linear:issue:" must stay identical in the Comment branch so that
                // comments and issues collapse onto one aggregate.
                return ("linear:issue:" + ident, IssueSnapshot(data, ident));

            case "Comment":
                var commentIdent = TryString(data, "issue", "identifier");
                if (string.IsNullOrEmpty(commentIdent)) return (null, null);

                // Comment-shaped events still need a snapshot in case the
                // resolver creates a brand-new aggregate (e.g. a comment
                // replay before any issue webhook). Build a stub from what
                // the comment payload tells us.
                var stubSnapshot = new RemoteSnapshot
                {
                    Title = "[Linear] " + commentIdent,
                    Summary = "(awaiting next issue webhook for full state)",
                    ContentJson = null,
                    Source = "linear",
                    Priority = "medium",
                    Tags = new[] { commentIdent },
                    UserId = null,
                };
                // A comment uses its parent issue's identifier, giving for example the same key as
                // an Issue event for that issue.
                return ("linear:issue:" + commentIdent, stubSnapshot);

            default:
                return (null, null);
        }
    }

    private static RemoteSnapshot IssueSnapshot(JsonElement data, string ident)
    {
        var title = TryString(data, "title") ?? "(no title)";
        var state = TryString(data, "state", "name");
        var assignee = TryString(data, "assignee", "name");
        var teamKey = TryString(data, "team", "key");
        var priority = TryString(data, "priority");

        var summary = string.Join(" · ", new[]
        {
            state is null ? null : "state: " + state,
            assignee is null ? null : "assignee: " + assignee,
        }.Where(s => s is not null));

        return new RemoteSnapshot
        {
            Title = "[Linear] " + ident + ": " + title,
            Summary = string.IsNullOrEmpty(summary) ? null : summary,
            ContentJson = JsonDocument.Parse(data.GetRawText()),
            Source = "linear",
            Priority = priority switch
            {
                "1" or "2" => "high",
                "3" => "medium",
                _ => "low",
            },
            Tags = teamKey is null ? new[] { ident } : new[] { ident, teamKey },
            UserId = null,
        };
    }

    /// <summary>
    /// Linear actions that semantically update the parent Issue's current
    /// state: the issue itself was created, modified, or deleted. Comment
    /// events are excluded — those don't change the issue state.
    /// </summary>
    private static bool IsStateChangeAction(string? action)
        => action is "create" or "update" or "remove";

    /// <summary>
    /// True when the webhook's <c>updatedFrom</c> carries a changed
    /// <c>stateId</c> and the new state is non-terminal.
    /// </summary>
    private static bool IsReopenTransition(JsonElement root)
    {
        // Without updatedFrom there is no evidence of a state change, so no reopen occurs.
        if (!root.TryGetProperty("updatedFrom", out var from) ||
            from.ValueKind != JsonValueKind.Object) return false;

        // Linear sends a partial object containing only the changed fields,
        // so "stateId" in updatedFrom + the new state on data is the signal
        // that a transition happened.
        if (!from.TryGetProperty("stateId", out _)) return false;

        // Reaching here means state changed. Whether that change is a
        // reopen depends on the new state type — surfaced by data.state.type
        // for "started" / "unstarted" / "backlog" / "triage"; bare "completed"
        // and "canceled" are terminal.
        var newState = TryString(root.TryGetProperty("data", out var hasData) ? hasData : default, "state", "type");
        // Any other state type, or a missing one, counts as terminal and does not reopen.
        return newState is "started" or "unstarted" or "backlog" or "triage";
    }

    /// <summary>
    /// The latest state name, for the reopen reason / audit text.
    /// </summary>
    private static string? LatestState(JsonElement root)
    {
        // default(JsonElement) has ValueKind Undefined, so TryString returns null instead of
        // throwing.
        var data = root.TryGetProperty("data", out var d) && d.ValueKind == JsonValueKind.Object ? d : default;
        return TryString(data, "state", "name");
    }

    /// <summary>
    /// Constructs the child <see cref="InboxItemDraft"/> that
    /// <see cref="IInboxAggregateStore.AttachEventAsync"/> will mirror under
    /// the aggregate's event log.
    /// </summary>
    private static InboxItemDraft? BuildChildDraft(JsonElement root, WebhookEvent evt, string? entityType, string? action) => entityType switch
    {
        "Issue" => BuildIssueDraft(root, evt, action),
        "Comment" => BuildCommentDraft(root, evt, action),
        _ => null,
    };

    /// <summary>
    /// Original v0.1 emit path. Kept for unknown entity types and parse
    /// fallbacks where we cannot resolve an aggregate key.
    /// </summary>
    private async Task EmitFlatFallbackAsync(
        JsonElement root, WebhookEvent evt, string? entityType, string? action, CancellationToken ct)
    {
        // Only Project and Cycle get flat rows; the non-null entityType is guaranteed by the
        // matched pattern.
        InboxItemDraft? draft = entityType switch
        {
            "Project" or "Cycle" => BuildProjectDraft(root, evt, entityType!, action),
            _ => null,
        };

        if (draft is null) return;

        try
        {
            var id = await _inbox.EmitTenantAsync(evt.TenantId, draft, ct);
            _logger.LogInformation(
                "Linear webhook {EntityType}/{Action} → flat row {Id} (no aggregate)",
                entityType, action, id);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex,
                "Failed to emit flat fallback for Linear webhook {EntityType}/{Action}",
                entityType, action);
        }
    }

    private static InboxItemDraft? BuildIssueDraft(JsonElement root, WebhookEvent evt, string? action)
    {
        if (!root.TryGetProperty("data", out var data) ||
            data.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        var ident = TryString(data, "identifier");
        if (string.IsNullOrEmpty(ident)) return null;

        var title = TryString(data, "title") ?? "(no title)";
        var state = TryString(data, "state", "name");
        var priority = TryString(data, "priority");
        var assignee = TryString(data, "assignee", "name");
        var teamKey = TryString(data, "team", "key");

        // The normalised action is reused in Title, SourceId, Category, Priority and Tags, so all
        // of them must agree on "created", "updated" or "removed".
        var normalised = NormaliseAction(action);
        var url = TryString(root, "url");

        return new InboxItemDraft
        {
            Title = $"[Linear] {ident} {normalised}: {title}",
            Summary = BuildIssueSummary(state, assignee, url),
            ContentType = "linear.issue",
            ContentJson = root.GetRawText(),
            Source = "linear",
            SourceId = $"linear:issue:{ident}:{normalised}:{evt.WebhookId}",
            Category = "issue." + normalised,
            Priority = MapPriority(priority, normalised),
            Tags = TagsFor(ident, teamKey, normalised, state),
            CorrelationId = "activity:linear:" + ident,
        };
    }

    private static InboxItemDraft? BuildCommentDraft(JsonElement root, WebhookEvent evt, string? action)
    {
        if (!root.TryGetProperty("data", out var data) ||
            data.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        var ident = TryString(data, "issue", "identifier");
        if (string.IsNullOrEmpty(ident)) return null;

        // A missing comment id leaves an empty segment in SourceId, for example
        // "linear:comment:GRI-42::created".
        var commentId = TryString(data, "id");
        var userName = TryString(data, "user", "name") ?? "someone";
        var normalised = NormaliseAction(action);
        var body = TryString(data, "body") ?? string.Empty;

        return new InboxItemDraft
        {
            Title = "[Linear] Comment on " + ident + " " + normalised,
            Summary = "by " + userName + ": " + Truncate(body, 240),
            ContentType = "linear.comment",
            ContentJson = root.GetRawText(),
            Source = "linear",
            SourceId = $"linear:comment:{ident}:{commentId}:{normalised}",
            Category = "comment." + normalised,
            Priority = "medium",
            Tags = new[] { ident, "comment", normalised },
            CorrelationId = "activity:linear:" + ident,
        };
    }

    private static InboxItemDraft? BuildProjectDraft(JsonElement root, WebhookEvent evt, string entityType, string? action)
    {
        if (!root.TryGetProperty("data", out var data) ||
            data.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        var name = TryString(data, "name") ?? "(unnamed)";
        var id = TryString(data, "id");
        var normalised = NormaliseAction(action);

        return new InboxItemDraft
        {
            Title = $"[Linear] {entityType} {normalised}: {name}",
            ContentType = "linear." + entityType.ToLowerInvariant(),
            ContentJson = root.GetRawText(),
            Source = "linear",
            SourceId = $"linear:{entityType.ToLowerInvariant()}:{id}:{normalised}",
            Category = entityType.ToLowerInvariant() + "." + normalised,
            Priority = "low",
            Tags = new[] { entityType.ToLowerInvariant(), normalised },
        };
    }

    /// <summary>
    /// This takes the normalised action, so callers must pass "created" or "removed", not the raw
    /// "create" or "remove".
    /// </summary>
    private static string MapPriority(string? priority, string action)
    {
        // Linear priorities: 0=No, 1=Urgent, 2=High, 3=Medium, 4=Low.
        // Urgent/High create alerts so they pop in the badge count.
        if (action == "removed") return "low";                // archive, not urgent
        // Only newly created issues at priority 1 or 2 rise to "high"; updates at any priority
        // stay "medium".
        return priority switch
        {
            "1" when action == "created" => "high",
            "2" when action == "created" => "high",
            _ => "medium",
        };
    }

    /// <summary>
    /// An unknown action passes through unchanged and becomes part of Category and SourceId as it
    /// is.
    /// </summary>
    private static string NormaliseAction(string? action) => action switch
    {
        "create" => "created",
        "update" => "updated",
        "remove" => "removed",
        "" or null => "event",
        _ => action,
    };

    private static string BuildIssueSummary(string? state, string? assignee, string? url)
    {
        var bits = new List<string>(3);
        if (!string.IsNullOrEmpty(state)) bits.Add("state: " + state);
        if (!string.IsNullOrEmpty(assignee)) bits.Add("assignee: " + assignee);
        if (!string.IsNullOrEmpty(url)) bits.Add(url);
        return bits.Count > 0 ? string.Join(" · ", bits) : "";
    }

    private static string[] TagsFor(string ident, string? team, string action, string? state)
    {
        var tags = new List<string>(4) { ident, action };
        if (!string.IsNullOrEmpty(team)) tags.Add(team);
        if (!string.IsNullOrEmpty(state)) tags.Add(state);
        return tags.ToArray();
    }

    /// <summary>
    /// Returns null when any step of the path is missing or is not an object; numbers come back as
    /// their raw JSON text, and booleans and objects give null.
    /// </summary>
    private static string? TryString(JsonElement element, params string[] path)
    {
        var current = element;
        foreach (var key in path)
        {
            if (current.ValueKind != JsonValueKind.Object ||
                !current.TryGetProperty(key, out var next))
            {
                return null;
            }

            current = next;
        }

        return current.ValueKind switch
        {
            JsonValueKind.String => current.GetString(),
            JsonValueKind.Number => current.GetRawText(),
            _ => null,
        };
    }

    private static string Truncate(string s, int max)
        => string.IsNullOrEmpty(s) || s.Length <= max ? s : s[..(max - 1)] + "…";
}
