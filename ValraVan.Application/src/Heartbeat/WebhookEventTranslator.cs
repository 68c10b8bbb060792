/*
 * Turns incoming webhook envelopes into SystemEvent records for the heartbeat. TranslateAsync
 * picks a handler by the lower-cased plugin key. The GitHub, Jira and Slack handlers parse the raw
 * bytes as JSON and derive a summary, an entity title and key, problem/solution/outcome text,
 * metadata and a priority hint. Any other key, and any exception a vendor handler throws, goes to
 * Generic, which indexes a scrubbed text preview of the bytes instead. The GitHub handler routes
 * by event type twice: once to a Gh* helper for the headline tuple and once to GhContent for the
 * prose lanes. All handlers share the null-returning JSON readers and MetadataFrom, and no state
 * is kept between calls beyond the logger.
 */
using System.Text;
using System.Text.Json;

using ValraVan.Application.Heartbeat.Models;
using ValraVan.Webhook.Contracts;

using Microsoft.Extensions.Logging;

namespace ValraVan.Application.Heartbeat;

/// <summary>
/// Bridges ValraVan ingestion-gateway webhook events into valravan-heartbeat
/// shapes. The gateway hands us <see cref="WebhookEvent"/> envelopes (raw bytes,
/// source id, plugin key) but the heartbeat expects <see cref="SystemEvent"/>.
///
/// Translation strategy: digest the structured payload into a summary, an
/// entity title/key and problem/solution/outcome text pulled from the source's
/// vocabulary, plus metadata and a priority hint.
///
/// Each vendor plugin has its own dispatcher (<c>GitHub</c> / <c>Jira</c> /
/// <c>Slack</c>); unknown vendors fall through to a generic dispatcher that
/// echoes the raw payload through <see cref="SafePayloadPreview"/>. A failing
/// vendor dispatcher also falls back to the generic one.
/// </summary>
public sealed class WebhookEventTranslator : IWebhookEventTranslator
{
    /// <summary>
    /// Used only to record, at Debug level, which plugin and webhook id fell back to the generic
    /// translation.
    /// </summary>
    private readonly ILogger<WebhookEventTranslator> _logger;

    public WebhookEventTranslator(ILogger<WebhookEventTranslator> logger)
    {
        _logger = logger;
    }

    /// <inheritdoc />
    public Task<SystemEvent> TranslateAsync(WebhookEvent webhook, CancellationToken ct = default)
    {
        // Everything a vendor handler does, including JSON parsing and property reads, runs inside
        // this try, so a payload shape it cannot handle degrades to the generic preview instead of
        // failing the call.
        try
        {
            // Matching is on the invariant lower-case key, so "GitHub" and "GITHUB" both reach the
            // GitHub handler; a null PluginKey makes the whole expression null, which only the
            // discard arm matches, so it goes to Generic.
            var translated = webhook.PluginKey?.ToLowerInvariant() switch
            {
                "github" => GitHub(webhook),
                "jira" => Jira(webhook),
                "slack" => Slack(webhook),
                _ => Generic(webhook),
            };
            // The translation is fully synchronous; the result is only wrapped so callers can
            // await it.
            return Task.FromResult(translated);
        }
        catch (Exception ex)
        {
            // Logged at Debug rather than Warning, so a steady stream of odd payloads stays quiet
            // at default log levels.
            _logger.LogDebug(
                ex,
                "WebhookEventTranslator: failed for plugin {PluginKey} event {WebhookId} — falling back to generic",
                webhook.PluginKey,
                webhook.WebhookId);
            // Generic runs here outside any try, so an exception it throws reaches the caller.
            return Task.FromResult(Generic(webhook));
        }
    }

    // ── Generic fallback ─────────────────────────────────────────────────────
    //
    // Builds an honest preview of the payload bytes via SafePayloadPreview so
    // unknown source plugins still produce indexable events.

    private static SystemEvent Generic(WebhookEvent webhook)
    {
        // Reads at most the first 4096 bytes, so the RawPayload kept on the event is bounded no
        // matter how large the webhook body is.
        var preview = SafePayloadPreview(webhook.RawPayload, 4096);
        // Steps back one char when index 239 holds a high surrogate, so the cut never leaves half
        // of a surrogate pair; e.g. a 300-char preview with an emoji starting at index 239 yields
        // 239 chars plus "…".
        var cut = 240;
        if (preview.Length > cut && char.IsHighSurrogate(preview[cut - 1]))
            cut--;
        // Only previews longer than 240 chars are cut and marked with "…"; shorter ones, including
        // an empty preview, pass through unchanged.
        var summaryCore = preview.Length > 240
            ? preview[..cut] + "…"
            : preview;
        // The "wh-" id prefix matches the other handlers, so one webhook id maps to the same event
        // id whichever path translated it. The zero offset labels ReceivedAt as UTC.
        return new SystemEvent
        {
            Id = $"wh-{webhook.WebhookId}",
            Source = string.IsNullOrWhiteSpace(webhook.PluginKey) ? "webhook" : webhook.PluginKey!,
            EventType = webhook.EventType ?? "unknown",
            Timestamp = new DateTimeOffset(webhook.ReceivedAt, TimeSpan.Zero),
            Summary = string.IsNullOrEmpty(summaryCore)
                ? $"{webhook.PluginKey} {webhook.EventType ?? "event"} from {webhook.SourceId}"
                : $"{webhook.PluginKey} {webhook.EventType}: {summaryCore}",
            EntityTitle = null,
            RawPayload = preview,
            Metadata = MetadataFrom(webhook),
            PriorityHint = EventPriorityHint.Normal,
        };
    }

    // ── GitHub ───────────────────────────────────────────────────────────────
    //
    // GitHub payloads have a common shape: `action`, `repository.full_name`,
    // `sender.login`, plus a per-event object (`pull_request`, `issue`, `push`,
    // `release`, `workflow_run`, `check_suite`, `deployment_status`). We
    // extract the headline + as much prose as we can.

    private static SystemEvent? GitHub(WebhookEvent webhook)
    {
        // Ping is the smoke-test the gateway echoes back at install time — skip
        // it so we don't index a no-op event.
        if (string.Equals(webhook.EventType, "ping", StringComparison.OrdinalIgnoreCase))
        {
            // The null is returned straight through TranslateAsync, so callers see no event at all
            // for a ping.
            return null;
        }

        // The using disposes the document when this method returns, so every JsonElement read has
        // to finish here; only the extracted strings live on in the SystemEvent.
        using var doc = TryParse(webhook.RawPayload);
        var root = doc?.RootElement;
        // Each of these is null when the payload is missing, not JSON, lacks the property, or
        // holds a non-string there; the summaries print "?" for a null repo or sender.
        var action = TryString(root, "action");
        var repo = TryString(root?.TryGetProperty("repository", out var repoEl) == true ? repoEl : null, "full_name");
        var sender = TryString(root?.TryGetProperty("sender", out var senderEl) == true ? senderEl : null, "login");

        // This switch compares EventType case-sensitively, unlike the ping check above. Every arm
        // yields the same four-part tuple. Security events are always High, and unlisted types
        // such as issue_comment get a plain "GitHub <type> on <repo>" headline titled with the
        // repo.
        var (summary, entityTitle, hint, attachments) = webhook.EventType switch
        {
            "pull_request" => GhPullRequest(root, action, repo, sender),
            "issues" => GhIssue(root, action, repo, sender),
            "push" => GhPush(root, repo, sender),
            "release" => GhRelease(root, action, repo),
            "workflow_run" or "check_suite" => GhCi(root, webhook.EventType, repo),
            "deployment_status" => GhDeployment(root, repo),
            "security_advisory" or "repository_vulnerability_alert" =>
                ($"GitHub security advisory: {action ?? "published"} on {repo ?? "?"}", TryString(root?.TryGetProperty("security_advisory", out var advEl) == true ? advEl : null, "summary"), EventPriorityHint.High, null),
            _ => ($"GitHub {webhook.EventType} on {repo ?? "?"}", repo, EventPriorityHint.Normal, null),
        };

        // Runs on the same parsed root as the headline helpers but chooses its own cases; e.g.
        // issue_comment and review events get prose here even though their headline comes from the
        // default arm above.
        var (problem, solution, outcome) = GhContent(webhook.EventType, root, action);

        // EntityKey is computed separately from the title so related events, such as several
        // pushes to one repo, share a key while their titles differ.
        return new SystemEvent
        {
            Id = $"wh-{webhook.WebhookId}",
            Source = "github",
            EventType = webhook.EventType ?? "unknown",
            Timestamp = new DateTimeOffset(webhook.ReceivedAt, TimeSpan.Zero),
            Summary = summary,
            EntityTitle = entityTitle,
            EntityKey = GhEntityKey(webhook.EventType, root, repo),
            EventProblem = problem,
            EventSolution = solution,
            EventOutcome = outcome,
            Metadata = MetadataFrom(webhook, ("repo", repo), ("sender", sender), ("action", action)),
            Attachments = attachments,
            PriorityHint = hint,
        };
    }

    /// <summary>
    /// Pulls the natural-language body of a GitHub event into the problem/
    /// solution/outcome lanes. Bodies are truncated to ≤600 chars to keep
    /// long texts from dominating.
    /// </summary>
    private static (string? Problem, string? Solution, string? Outcome) GhContent(string? eventType, JsonElement? root, string? action)
    {
        // Cases map each event's own text to the lanes: problem is the title or subject, solution
        // the body or comment, outcome the state or conclusion; bodies are capped at 600 chars.
        switch (eventType)
        {
            case "issues":
            {
                // Problem lane is the issue title + body (markdown); state
                // (open/closed) is the outcome hint.
                var issue = root?.TryGetProperty("issue", out var issueEl) == true ? issueEl : (JsonElement?)null;
                var title = TryString(issue, "title");
                var body = TryString(issue, "body");
                var state = TryString(issue, "state");
                // Combine joins title and body with a blank line and caps the result at 600; the
                // outcome reads e.g. "state: closed".
                return (Combine(title, body, 600), null, !string.IsNullOrEmpty(state) ? $"state: {state}" : null);
            }

            // The issue title frames the comment: problem is the title, solution the comment body,
            // and there is no outcome.
            case "issue_comment":
            {
                var issue = root?.TryGetProperty("issue", out var issueEl) == true ? issueEl : (JsonElement?)null;
                var comment = root?.TryGetProperty("comment", out var commentEl) == true ? commentEl : (JsonElement?)null;
                return (
                    TryString(issue, "title"),
                    Trunc(TryString(comment, "body"), 600),
                    null);
            }

            case "pull_request":
            {
                // A missing pull_request yields a default JsonElement whose kind is Undefined,
                // which TryString and the kind check below both treat as absent.
                var pr = root?.TryGetProperty("pull_request", out var prEl) == true ? prEl : default;
                var title = TryString(pr, "title");
                var body = TryString(pr, "body");
                // True only when "merged" is the JSON literal true; false, null or a missing field
                // all leave merged false.
                var merged = pr.ValueKind == JsonValueKind.Object && pr.TryGetProperty("merged", out var mergedEl) && mergedEl.ValueKind == JsonValueKind.True;
                var state = TryString(pr, "state");
                // A merged PR reports "state: merged" instead of GitHub's raw "closed".
                var outcome = merged ? "merged" : state;
                return (title, Trunc(body, 600), !string.IsNullOrEmpty(outcome) ? $"state: {outcome}" : null);
            }

            case "pull_request_review":
            {
                // The review state (e.g. approved) goes straight into the outcome lane without a
                // "state:" prefix.
                var pr = root?.TryGetProperty("pull_request", out var prEl) == true ? prEl : (JsonElement?)null;
                var review = root?.TryGetProperty("review", out var reviewEl) == true ? reviewEl : (JsonElement?)null;
                return (
                    TryString(pr, "title"),
                    Trunc(TryString(review, "body"), 600),
                    TryString(review, "state"));
            }

            case "pull_request_review_comment":
            {
                var pr = root?.TryGetProperty("pull_request", out var prEl) == true ? prEl : (JsonElement?)null;
                var comment = root?.TryGetProperty("comment", out var commentEl) == true ? commentEl : (JsonElement?)null;
                return (
                    TryString(pr, "title"),
                    Trunc(TryString(comment, "body"), 600),
                    null);
            }

            case "push":
            {
                // The push event has no message body — the head commit message
                // is the closest thing. Its first line goes into the problem
                // lane, the rest into the solution lane.
                var headMessage = root?.TryGetProperty("head_commit", out var headEl) == true ? TryString(headEl, "message") : null;
                // TrimEntries trims both parts, so "Fix bug\n\nDetails" splits into "Fix bug" as
                // the problem and "Details" as the solution; a one-line message gives no solution.
                var headLines = headMessage?.Split('\n', 2, StringSplitOptions.TrimEntries);
                return (headLines?.Length >= 1 ? headLines[0].Trim() : null, headLines?.Length >= 2 ? Trunc(headLines[1].Trim(), 600) : null, null);
            }

            case "release":
            {
                // Falls back to the tag when the release has no name string, and reports the
                // webhook action (e.g. published) as the outcome.
                var release = root?.TryGetProperty("release", out var relEl) == true ? relEl : (JsonElement?)null;
                return (
                    TryString(release, "name") ?? TryString(release, "tag_name"),
                    Trunc(TryString(release, "body"), 600),
                    action);
            }

            case "workflow_run" or "check_suite":
            {
                // CI events carry the conclusion in `conclusion`
                // (success/failure/cancelled/…) and the run name in `name`.
                // Conclusion is the outcome, name the problem (in the "what
                // was being verified" sense).
                var run = root?.TryGetProperty(eventType == "workflow_run" ? "workflow_run" : "check_suite", out var runEl) == true ? runEl : (JsonElement?)null;
                // A run without a name string uses the event type itself as the problem text;
                // conclusion stays null while the run has none.
                return (
                    TryString(run, "name") ?? eventType,
                    null,
                    TryString(run, "conclusion"));
            }

            case "deployment_status":
            {
                // The problem reads e.g. "deploy to production", or "deploy to ?" when the
                // deployment has no environment.
                var ds = root?.TryGetProperty("deployment_status", out var dsEl) == true ? dsEl : (JsonElement?)null;
                var deploy = root?.TryGetProperty("deployment", out var depEl) == true ? depEl : (JsonElement?)null;
                return (
                    "deploy to " + (TryString(deploy, "environment") ?? "?"),
                    TryString(ds, "description"),
                    TryString(ds, "state"));
            }

            default:
                // Any other event type gets no prose lanes.
                return (null, null, null);
        }
    }

    /// <summary>
    /// Concatenates two strings with a blank-line separator, dropping the
    /// separator if one is null/empty. The combined text is truncated to
    /// <paramref name="max"/>.
    /// </summary>
    private static string? Combine(string? a, string? b, int max)
    {
        // Whitespace-only strings count as absent here, so two blank inputs give null.
        if (string.IsNullOrWhiteSpace(a) && string.IsNullOrWhiteSpace(b)) return null;
        // With only the first string present, it is returned as is, without trimming or the max
        // cap.
        if (string.IsNullOrWhiteSpace(b)) return a;
        if (string.IsNullOrWhiteSpace(a)) return Trunc(b, max);
        // The cap applies to the joined text; e.g. a 5-char title plus a 900-char body gives 907
        // chars, cut to the first 600 plus "…".
        return Trunc(a + "\n\n" + b, max);
    }

    private static string? Trunc(string? s, int max)
    {
        // Trims before measuring, so surrounding whitespace never counts toward max; the result
        // can be max + 1 chars including the ellipsis.
        if (string.IsNullOrWhiteSpace(s)) return null;
        s = s.Trim();
        return s.Length <= max ? s : s[..max] + "…";
    }

    private static string? GhEntityKey(string? eventType, JsonElement? root, string? repo)
    {
        // Every key embeds the repo name, so with no repo there is no key at all.
        if (string.IsNullOrEmpty(repo)) return null;
        // A release with a tag gives e.g. "github:release:org/app:v1.2". Repo-scoped events share
        // "github:repo:org/app". CI, security and unlisted events get null, and so does a release
        // whose payload lacks a release object.
        return eventType switch
        {
            "release" when (root?.TryGetProperty("release", out var release) == true)
                => TryString(release, "tag_name") is { } tag ? $"github:release:{repo}:{tag}" : null,
            "issues" or "issue_comment" or "pull_request" or "pull_request_review" or "pull_request_review_comment" or "push" or "deployment_status"
                => $"github:repo:{repo}",
            _ => null,
        };
    }

    private static (string Summary, string? Title, EventPriorityHint Hint, List<EventAttachment>? Attachments) GhPullRequest(JsonElement? root, string? action, string? repo, string? sender)
    {
        // Defaults to an Undefined element rather than null, which the kind check in the hint
        // expression relies on.
        var pr = root?.TryGetProperty("pull_request", out var prEl) == true ? prEl : default;
        var title = TryString(pr, "title") ?? "(no title)";
        var number = TryNumber(pr, "number");
        // The suffix is e.g. "#42", or empty when the number is missing, not an integer or out of
        // Int64 range.
        var suffix = number.HasValue ? $"#{number}" : string.Empty;
        var hint = action == "closed"
            && pr.ValueKind == JsonValueKind.Object
            && pr.TryGetProperty("merged", out var mergedEl)
            && mergedEl.GetBoolean() ? EventPriorityHint.Normal : EventPriorityHint.Normal;
        var entityTitle = string.IsNullOrEmpty(repo) ? title : $"{repo}{suffix}: {title}";
        // Gives e.g. "GitHub PR #42 opened on org/app by alice: Add cache", with the entity title
        // "org/app#42: Add cache".
        return ($"GitHub PR {suffix} {action} on {repo ?? "?"} by {sender ?? "?"}: {title}", entityTitle, hint, null);
    }

    private static (string Summary, string? Title, EventPriorityHint Hint, List<EventAttachment>? Attachments) GhIssue(JsonElement? root, string? action, string? repo, string? sender)
    {
        var issue = root?.TryGetProperty("issue", out var issueEl) == true ? issueEl : default;
        var title = TryString(issue, "title") ?? "(no title)";
        var number = TryNumber(issue, "number");
        // Only labels that are objects with a non-empty string "name" are kept.
        var labels = ExtractLabels(issue);
        var suffix = number.HasValue ? $"#{number}" : string.Empty;
        // A substring match, case-insensitive, so a label like "Security-Review" or "P0-incident"
        // raises the hint to High.
        var hint = labels.Any(l => l.Contains("security", StringComparison.OrdinalIgnoreCase) ||
                                   l.Contains("incident", StringComparison.OrdinalIgnoreCase) ||
                                   l.Contains("critical", StringComparison.OrdinalIgnoreCase))
            ? EventPriorityHint.High
            : EventPriorityHint.Normal;
        // Renders e.g. " [bug,ui]" in the summary; with no labels nothing is added.
        var labelText = labels.Count == 0 ? "" : $" [{string.Join(",", labels)}]";
        var entityTitle = string.IsNullOrEmpty(repo) ? title : $"{repo}{suffix}: {title}";
        return ($"GitHub issue {suffix} {action} on {repo ?? "?"} by {sender ?? "?"}{labelText}: {title}", entityTitle, hint, null);
    }

    private static (string Summary, string? Title, EventPriorityHint Hint, List<EventAttachment>? Attachments) GhPush(JsonElement? root, string? repo, string? sender)
    {
        // Null when "commits" is missing or not an array, which the summary prints as 0 commits.
        var commits = root?.TryGetProperty("commits", out var commitsEl) == true && commitsEl.ValueKind == JsonValueKind.Array
            ? (int?)commitsEl.GetArrayLength()
            : null;
        // The raw ref, e.g. "refs/heads/main", is shown unshortened.
        var refName = TryString(root, "ref") ?? "?";
        // Use the first commit subject as the entity title, falling back to
        // "<repo> push".
        var subject = ExtractFirstCommitSubject(root);
        // Without a commit subject the title becomes "<repo> push", and with neither a subject nor
        // a repo it is null.
        var entityTitle = !string.IsNullOrEmpty(subject) ? subject : (!string.IsNullOrEmpty(repo) ? $"{repo} push" : null);
        return ($"GitHub push to {refName} on {repo ?? "?"} by {sender ?? "?"} ({commits ?? 0} commits)", entityTitle, EventPriorityHint.Normal, null);
    }

    private static string? ExtractFirstCommitSubject(JsonElement? root)
    {
        // When head_commit carries a string message its first line is final, even if that line is
        // empty; commits[0] is only consulted otherwise.
        if (root?.TryGetProperty("head_commit", out var headEl) == true &&
            headEl.TryGetProperty("message", out var msgEl) &&
            msgEl.ValueKind == JsonValueKind.String)
        {
            // Keeps only the text before the first newline, trimmed, as the subject.
            var raw = msgEl.GetString()?.Split('\n', 2, StringSplitOptions.TrimEntries)[0].Trim();
            return string.IsNullOrEmpty(raw) ? null : raw;
        }
        // Fallback for payloads without a usable head_commit: the first element of the commits
        // array, when it has a string message.
        if (root?.TryGetProperty("commits", out var listEl) == true && listEl.ValueKind == JsonValueKind.Array && listEl.GetArrayLength() > 0)
        {
            var first = listEl[0];
            if (first.TryGetProperty("message", out var firstMsgEl) && firstMsgEl.ValueKind == JsonValueKind.String)
            {
                var raw = firstMsgEl.GetString()?.Split('\n', 2, StringSplitOptions.TrimEntries)[0].Trim();
                return string.IsNullOrEmpty(raw) ? null : raw;
            }
        }
        return null;
    }

    private static (string Summary, string? Title, EventPriorityHint Hint, List<EventAttachment>? Attachments) GhRelease(JsonElement? root, string? action, string? repo)
    {
        var release = root?.TryGetProperty("release", out var relEl) == true ? relEl : (JsonElement?)null;
        // The tag shows as "?" when absent, but the entity title still prefers the release name.
        var tag = TryString(release, "tag_name") ?? "?";
        var name = TryString(release, "name");
        var entityTitle = !string.IsNullOrEmpty(name) ? name : tag;
        // Gives e.g. "GitHub release published: v1.2 — Spring on org/app"; the " — name" part is
        // added only when name is not null.
        return ($"GitHub release {action ?? "?"}: {tag}{(name == null ? "" : " — " + name)} on {repo ?? "?"}", entityTitle, EventPriorityHint.Normal, null);
    }

    /// <summary>
    /// CI dispatcher — reached for both <c>workflow_run</c> and
    /// <c>check_suite</c>. Each event type carries the run / suite under its
    /// own object key; everything else is shared. A failing conclusion is
    /// High, and Critical on <c>main</c> / <c>master</c>.
    /// </summary>
    private static (string Summary, string? Title, EventPriorityHint Hint, List<EventAttachment>? Attachments) GhCi(JsonElement? root, string? eventType, string? repo)
    {
        // check_suite is the fallback for any event type other than workflow_run, matching the two
        // types routed here.
        var runKey = eventType == "workflow_run" ? "workflow_run" : "check_suite";
        var run = root?.TryGetProperty(runKey, out var runEl) == true ? runEl : (JsonElement?)null;
        var conclusion = TryString(run, "conclusion");
        var branch = TryString(run, "head_branch");
        // workflow_run has a human-readable `name` (the user-defined workflow
        // name). check_suite doesn't — we use the eventType as the label.
        var workflowName = eventType == "workflow_run" ? TryString(run, "name") : null;
        var label = workflowName ?? eventType;
        var branchLabel = branch ?? "?";
        // The when clause guards all three failing conclusions together: "failure" on main or
        // master is Critical, on any other branch High. Cancelled, success or no conclusion stays
        // Normal.
        var hint = conclusion switch
        {
            "failure" or "timed_out" or "action_required" when branch == "main" || branch == "master" => EventPriorityHint.Critical,
            "failure" or "timed_out" or "action_required" => EventPriorityHint.High,
            "cancelled" => EventPriorityHint.Normal,
            _ => EventPriorityHint.Normal,
        };
        // Without a workflow name the title is just the repo; otherwise e.g. "org/app: Build
        // (main)", or "Build (main)" when no repo is known.
        var entityTitle = string.IsNullOrEmpty(workflowName) ? repo : (string.IsNullOrEmpty(repo) ? workflowName + " (" + (branch ?? "?") + ")" : $"{repo}: {workflowName} ({branch ?? "?"})");
        // Gives e.g. "GitHub CI Build failure on org/app/main"; a run without a conclusion reads
        // "completed".
        return ($"GitHub CI {label} {conclusion ?? "completed"} on {repo ?? "?"}/{branchLabel}", entityTitle, hint, null);
    }

    private static (string Summary, string? Title, EventPriorityHint Hint, List<EventAttachment>? Attachments) GhDeployment(JsonElement? root, string? repo)
    {
        var ds = root?.TryGetProperty("deployment_status", out var dsEl) == true ? dsEl : (JsonElement?)null;
        // The state falls back to "unknown", which the hint switch treats as Normal.
        var state = TryString(ds, "state") ?? "unknown";
        var deploy = root?.TryGetProperty("deployment", out var depEl) == true ? depEl : (JsonElement?)null;
        var environment = TryString(deploy, "environment") ?? "?";
        var sha = TryString(deploy, "sha");
        // Failure or error is Critical only for an environment named "production" in any letter
        // case, and High elsewhere.
        var hint = state switch
        {
            "failure" or "error" when environment.Equals("production", StringComparison.OrdinalIgnoreCase) => EventPriorityHint.Critical,
            "failure" or "error" => EventPriorityHint.High,
            _ => EventPriorityHint.Normal,
        };
        // Shortens the sha to its first 7 chars, so "abc1234def" becomes " (abc1234)"; a shorter
        // sha is shown whole.
        var commitText = string.IsNullOrEmpty(sha) ? "" : " (" + sha[..Math.Min(7, sha.Length)] + ")";
        // Titled e.g. "org/app → staging"; with no repo there is no title.
        var entityTitle = !string.IsNullOrEmpty(repo) ? $"{repo} → {environment}" : null;
        return ($"GitHub deploy {state} → {environment} on {repo ?? "?"}{commitText}", entityTitle, hint, null);
    }

    // ── Jira ─────────────────────────────────────────────────────────────────
    //
    // Jira issue events arrive as `jira:issue_created|jira:issue_updated` with
    // `issue.key` + `issue.fields.*`. Each event type pulls a different
    // combination of fields:
    //   - issue created/updated: `summary` + `description` + `status.name` +
    //                            `priority.name`.
    //   - comment created/updated: `comment.body` (+ `issue.key`).
    //   - worklog created/updated/deleted: `worklog.comment` + `worklog.timeSpent`.
    //
    // We surface Highest/Blocker as Critical, High as High, Low/Lowest as Low,
    // otherwise Normal.

    private static SystemEvent Jira(WebhookEvent webhook)
    {
        using var doc = TryParse(webhook.RawPayload);
        var root = doc?.RootElement;
        // The payload's own webhookEvent value wins over the envelope's EventType, and it also
        // drives the JiraContent switch.
        var jiraEvent = TryString(root, "webhookEvent") ?? webhook.EventType ?? "unknown";
        // Missing objects become default elements, so each later lookup on issue, fields, status
        // and priority simply returns null instead of throwing.
        var issue = root?.TryGetProperty("issue", out var issueEl) == true ? issueEl : default;
        var key = TryString(issue, "key");
        var fields = issue.ValueKind == JsonValueKind.Object && issue.TryGetProperty("fields", out var fieldsEl) ? fieldsEl : default;
        var summary = TryString(fields, "summary") ?? "(no summary)";
        var description = TryString(fields, "description");
        var status = fields.ValueKind == JsonValueKind.Object && fields.TryGetProperty("status", out var statusEl) ? statusEl : default;
        var statusName = TryString(status, "name");
        var priority = fields.ValueKind == JsonValueKind.Object && fields.TryGetProperty("priority", out var priEl) ? priEl : default;
        var priorityName = TryString(priority, "name");
        // Compared case-insensitively, so "Blocker" maps to Critical, "Lowest" to Low, and a
        // missing or custom priority name to Normal.
        var priorityHint = priorityName?.ToLowerInvariant() switch
        {
            "highest" or "blocker" => EventPriorityHint.Critical,
            "high" => EventPriorityHint.High,
            "low" or "lowest" => EventPriorityHint.Low,
            _ => EventPriorityHint.Normal,
        };

        // The summary passed here is already "(no summary)" when the field is absent, so the
        // problem lane is never empty.
        var (problem, solution, outcome) = JiraContent(jiraEvent, root, summary, description, statusName);

        // Gives e.g. "Jira jira:issue_updated PROJ-7 (In Progress, priority High): Fix login",
        // with entity key "jira:issue:PROJ-7".
        return new SystemEvent
        {
            Id = $"wh-{webhook.WebhookId}",
            Source = "jira",
            EventType = jiraEvent,
            Timestamp = new DateTimeOffset(webhook.ReceivedAt, TimeSpan.Zero),
            Summary = $"Jira {jiraEvent} {key ?? "?"} ({statusName ?? "?"}, priority {priorityName ?? "?"}): {summary}",
            EntityTitle = string.IsNullOrEmpty(key) ? summary : $"{key}: {summary}",
            EntityKey = string.IsNullOrEmpty(key) ? null : $"jira:issue:{key}",
            EventProblem = problem,
            EventSolution = solution,
            EventOutcome = outcome,
            Metadata = MetadataFrom(webhook, ("issueKey", key), ("status", statusName), ("priority", priorityName)),
            PriorityHint = priorityHint,
        };
    }

    /// <summary>
    /// Pulls the natural-language body out of a Jira event into the problem/
    /// solution/outcome lanes. The problem is always the issue summary +
    /// description and the outcome the issue status. Comment events carry the
    /// comment body as the solution; worklog events carry the worklog comment
    /// + timeSpent as the solution.
    /// </summary>
    private static (string? Problem, string? Solution, string? Outcome) JiraContent(string jiraEvent, JsonElement? root, string? summary, string? description, string? statusName)
    {
        // Issue created/updated have summary + description in fields.
        var issueProblem = Combine(summary, description, 1000);
        // Stays null for issue created/updated and every other event not matched below.
        string? issueSolution = null;
        // The outcome reads e.g. "status: Done", the same for every Jira event type.
        var issueOutcome = !string.IsNullOrEmpty(statusName) ? $"status: {statusName}" : null;

        switch (jiraEvent)
        {
            case "comment_created" or "comment_updated" or "jira:issue_commented":
            {
                var comment = root?.TryGetProperty("comment", out var commentEl) == true ? commentEl : (JsonElement?)null;
                // Only a string comment body is used; a body that is a JSON object or absent
                // leaves the solution null.
                issueSolution = Trunc(TryString(comment, "body"), 1000);
                break;
            }
            case "worklog_created" or "worklog_updated" or "worklog_deleted":
            {
                var worklog = root?.TryGetProperty("worklog", out var wlEl) == true ? wlEl : (JsonElement?)null;
                var wlComment = TryString(worklog, "comment");
                var timeSpent = TryString(worklog, "timeSpent");
                // The reported work is the solution side.
                issueSolution = !string.IsNullOrEmpty(wlComment)
                    ? (string.IsNullOrEmpty(timeSpent) ? wlComment : $"[{timeSpent}] {wlComment}")
                    : (!string.IsNullOrEmpty(timeSpent) ? $"worklog: {timeSpent}" : null);
                // A worklog yields e.g. "[2h] Fixed login" or, with no comment, "worklog: 2h",
                // then is trimmed and capped at 1000 chars like the other lanes.
                issueSolution = Trunc(issueSolution, 1000);
                break;
            }
        }

        return (issueProblem, issueSolution, issueOutcome);
    }

    private static SystemEvent Slack(WebhookEvent webhook)
    {
        using var doc = TryParse(webhook.RawPayload);
        var root = doc?.RootElement;
        // The top-level "type" wins over the envelope's EventType as the event type.
        var slackEvent = TryString(root, "type") ?? webhook.EventType ?? "unknown";
        var evNode = root?.TryGetProperty("event", out var eventEl) == true ? eventEl : (JsonElement?)null;
        // Missing text becomes an empty string, so Truncate never receives null.
        var text = TryString(evNode, "text") ?? string.Empty;
        var user = TryString(evNode, "user");
        var channel = TryString(evNode, "channel");
        // The title keeps 120 chars while the summary below keeps 200, both marked with "…" when
        // cut.
        var entityTitle = !string.IsNullOrEmpty(text) ? Truncate(text, 120) : null;

        // Without text the summary names the sender and channel instead, printing "?" for either
        // when absent.
        return new SystemEvent
        {
            Id = $"wh-{webhook.WebhookId}",
            Source = "slack",
            EventType = slackEvent,
            Timestamp = new DateTimeOffset(webhook.ReceivedAt, TimeSpan.Zero),
            Summary = string.IsNullOrEmpty(text)
                ? $"Slack {slackEvent} from {user ?? "?"} in {channel ?? "?"}"
                : $"Slack {slackEvent}: {Truncate(text, 200)}",
            EntityTitle = entityTitle,
            Metadata = MetadataFrom(webhook, ("user", user), ("channel", channel)),
            PriorityHint = EventPriorityHint.Normal,
        };
    }

    private static Dictionary<string, string> MetadataFrom(WebhookEvent webhook, params (string Key, string? Value)[] pairs)
    {
        // Sized for the caller's pairs plus the three envelope keys, so the dictionary does not
        // need to grow.
        var dict = new Dictionary<string, string>(pairs.Length + 3)
        {
            ["webhookId"] = webhook.WebhookId,
            ["sourceId"] = webhook.SourceId,
        };
        if (!string.IsNullOrEmpty(webhook.TenantId))
            dict["tenantId"] = webhook.TenantId;
        // Empty values are dropped rather than stored as blanks, and the indexer means a repeated
        // key keeps its last value instead of throwing.
        foreach (var (key, value) in pairs)
            if (!string.IsNullOrEmpty(value))
                dict[key] = value!;
        return dict;
    }

    private static JsonDocument? TryParse(byte[] bytes)
    {
        // Empty bytes skip parsing, and any parse failure returns null; callers then work on a
        // null root and every lookup yields null.
        if (bytes.Length == 0) return null;
        try { return JsonDocument.Parse(bytes); }
        catch { return null; }
    }

    private static string? TryString(JsonElement? element, string name)
    {
        // Accepts null, default or non-object elements and returns null for them, so callers can
        // chain lookups without kind checks.
        if (element is not { ValueKind: JsonValueKind.Object } el) return null;
        return el.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
    }

    private static long? TryNumber(JsonElement? element, string name)
    {
        if (element is not { ValueKind: JsonValueKind.Object } el) return null;
        // Returns null for numbers that are fractional or outside the Int64 range, not just for
        // missing ones.
        return el.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out var l) ? l : null;
    }

    private static List<string> ExtractLabels(JsonElement issue)
    {
        var list = new List<string>();
        // An issue that is not an object, or has no labels array, yields an empty list, so callers
        // can test Count and Any without null checks.
        if (issue.ValueKind != JsonValueKind.Object ||
            !issue.TryGetProperty("labels", out var labelsEl) ||
            labelsEl.ValueKind != JsonValueKind.Array)
            return list;
        foreach (var label in labelsEl.EnumerateArray())
        {
            // Labels without a string "name" are skipped silently.
            var name = TryString(label, "name");
            if (!string.IsNullOrEmpty(name)) list.Add(name!);
        }
        return list;
    }

    /// <summary>
    /// Extracts a UTF-8 preview from payload bytes, scrubbing control bytes and
    /// capping the length so we never feed the LLM/JSON-serializer a 50 MB blob.
    /// </summary>
    private static string SafePayloadPreview(byte[] bytes, int max)
    {
        // Empty input gives an empty string, which Generic turns into its "from <source>" summary.
        if (bytes.Length == 0) return string.Empty;
        var take = Math.Min(bytes.Length, max);
        // Decodes only the first max bytes. A multi-byte character split at that boundary decodes
        // to the UTF-8 replacement character, since Encoding.UTF8 substitutes instead of throwing.
        var raw = Encoding.UTF8.GetString(bytes, 0, take);
        var sb = new StringBuilder(raw.Length);
        foreach (var ch in raw)
        {
            // Line breaks and tabs become spaces so word boundaries survive, while other control
            // chars are dropped; e.g. "{\n\t\"a\":1}" becomes {  "a":1}.
            if (ch is '\n' or '\r' or '\t') { sb.Append(' '); continue; }
            if (char.IsControl(ch)) continue;
            sb.Append(ch);
        }
        return sb.ToString().Trim();
    }

    /// <summary>
    /// Unlike Trunc it neither trims nor accepts null; a cut result is max chars plus "…".
    /// </summary>
    private static string Truncate(string s, int max) =>
        s.Length <= max ? s : s[..max] + "…";
}
