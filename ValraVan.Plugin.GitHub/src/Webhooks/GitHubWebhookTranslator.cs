/*
 * Turns one parsed GitHub webhook payload into a GitHubWebhookActivity: the aggregate key it files
 * under, a head RemoteSnapshot for when that aggregate does not exist yet, and an InboxItemDraft
 * child. Translate reads the repository name, action and sender once, builds a base draft holding
 * the raw payload, then switches on the event type to fill in title, category, source id,
 * correlation id and tags. Issue and release events return early with their own aggregate and
 * head. The other mapped events fall through to the repository aggregate. Str walks paths without
 * throwing, while direct GetProperty calls throw when a required object is absent.
 */
using System.Globalization;
using System.Text.Json;
using ValraVan.Application.Abstractions.Inbox;
using ValraVan.Domain.Inbox;
using ValraVan.Plugin.GitHub.Inbox;
using ValraVan.Plugin.GitHub.Internal;

namespace ValraVan.Plugin.GitHub.Webhooks;

/// <summary>
/// What one GitHub delivery becomes: the aggregate it files under, the head snapshot used if that
/// aggregate does not exist yet, and the child event attached to it.
/// </summary>
internal sealed record GitHubWebhookActivity(string AggregateKey, RemoteSnapshot Head, InboxItemDraft Child);

/// <summary>
/// Maps a GitHub webhook payload onto inbox shapes. Releases get their own
/// <c>github:release:&lt;owner/repo&gt;:&lt;tag&gt;</c> aggregate and issue events their issue's
/// <c>github:issue:&lt;owner/repo&gt;#&lt;n&gt;</c>; every other event is a child of the
/// repository's <c>github:repo:&lt;owner/repo&gt;</c> unit of work. Pure: no I/O.
/// </summary>
internal static class GitHubWebhookTranslator
{
    /// <summary>
    /// Null for ping, for event types not mapped here and for payloads without a valid
    /// <c>repository.full_name</c>.
    /// </summary>
    public static GitHubWebhookActivity? Translate(string? eventType, JsonElement root, string deliveryId)
    {
        // An array or scalar root would make every later property read throw, so it yields null up
        // front.
        if (root.ValueKind != JsonValueKind.Object) return null;
        var repo = Str(root, "repository", "full_name");
        if (!GitHubRepoSpec.IsValid(repo)) return null;

        // Action stays null when absent; each case picks its own fallback ("event", the status,
        // and so on).
        var action = Str(root, "action");
        var sender = Str(root, "sender", "login") ?? "unknown";
        // Base draft shared by every case: ContentJson is the full payload as a string, so it
        // outlives the JsonDocument the caller disposes. Each case replaces fields with a
        // with-expression, and fields a case does not set keep the draft's defaults.
        var draft = new InboxItemDraft
        {
            Title = string.Empty,
            Source = "github",
            ContentJson = root.GetRawText(),
        };

        // A null or unmapped event type, including ping, reaches default and returns null.
        switch (eventType)
        {
            case "pull_request":
            {
                // GetProperty throws KeyNotFoundException when the payload has no pull_request
                // object; that surfaces to the caller as a malformed payload.
                var pr = root.GetProperty("pull_request");
                var n = Int(pr, "number");
                // A closed PR that was merged is reported as "merged", the type version rules key on.
                var verb = action == "closed" && Bool(pr, "merged") ? "merged" : action ?? "event";
                // Example: action "closed" with merged true gives verb "merged", ContentType
                // "github.pull_request.merged" and Category "pr.merged". The merge title is also
                // kept as ConventionalCommitText.
                draft = draft with
                {
                    Title = $"[{repo}] PR #{n} {verb}: {Str(pr, "title") ?? "(no title)"}",
                    Summary = $"by @{sender} · {Str(pr, "head", "ref")} → {Str(pr, "base", "ref")}",
                    ContentType = "github.pull_request." + verb,
                    Category = "pr." + verb,
                    SourceId = $"pull_request:{repo}#{n}:{verb}:{deliveryId}",
                    SourceUrl = Str(pr, "html_url"),
                    CorrelationId = $"github:pr:{repo}#{n}",
                    Tags = [repo!, $"pr#{n}", verb],
                    HeadBranch = Str(pr, "head", "ref"),
                    PullRequestNumber = n,
                    PullRequestLabels = Labels(pr),
                    ConventionalCommitText = verb == "merged" ? Str(pr, "title") : null,
                };
                break;
            }

            case "issues":
            {
                // Issue number falls back to 0 when missing, so the key would read
                // "github:issue:owner/repo#0".
                var issue = root.GetProperty("issue");
                var n = Int(issue, "number");
                var verb = action ?? "event";
                // SourceId includes the delivery id, so two deliveries of the same action on one
                // issue are stored as two children.
                draft = draft with
                {
                    Title = $"[{repo}] Issue #{n} {verb}: {Str(issue, "title") ?? "(no title)"}",
                    Summary = $"by @{sender}",
                    ContentType = "github.issue." + verb,
                    Category = "issue." + verb,
                    SourceId = $"issues:{repo}#{n}:{verb}:{deliveryId}",
                    SourceUrl = Str(issue, "html_url"),
                    // An escalation issue carries its thread's token, so its activity joins that thread.
                    CorrelationId = GitHubThreadMarker.Extract(Str(issue, "body")) ?? $"github:issue:{repo}#{n}",
                    Tags = [repo!, $"issue#{n}", verb],
                };
                // An issue's own events file under the issue's thread, the one the github-issue
                // lifecycle scheme moves (035's GitHubChildAggregateMigrationService later hangs it
                // under its repository, as it does any github:issue: head).
                return new GitHubWebhookActivity($"github:issue:{repo}#{n}", new RemoteSnapshot
                {
                    Source = "github",
                    Title = $"{repo}#{n} — {Str(issue, "title") ?? "(no title)"}",
                    Summary = Trunc(Str(issue, "body"), 500),
                    ContentJson = JsonDocument.Parse(issue.GetRawText()),
                    Tags = [repo!, $"issue#{n}"],
                    UnitOfWork = repo!,
                    SourceUrl = Str(issue, "html_url") ?? "",
                }, draft);
            }

            // Issue comments, PR review comments and reviews share one shape: an item (issue or
            // pull request) plus a note (comment or review).
            case "issue_comment" or "pull_request_review_comment" or "pull_request_review":
            {
                var review = eventType == "pull_request_review";
                // issue_comment payloads carry "issue"; the review events carry "pull_request"
                // instead. A payload with neither throws here.
                var item = root.TryGetProperty("issue", out var issueEl) ? issueEl : root.GetProperty("pull_request");
                var note = root.GetProperty(review ? "review" : "comment");
                // Comments on pull requests arrive as issue_comment with an issue.pull_request link.
                var isPr = eventType != "issue_comment" || item.TryGetProperty("pull_request", out _);
                var n = Int(item, "number");
                var author = Str(note, "user", "login") ?? sender;
                // Example: a comment on an issue whose object has a pull_request link gives kind
                // "pr_comment" and Category "pr.comment". A plain issue comment keeps
                // "issue_comment" for both.
                var kind = review ? "pr_review" : isPr ? "pr_comment" : "issue_comment";
                // The created form matches the replay's SourceId, so a replayed comment is not stored twice.
                var sourceId = $"{kind}:{repo}#{n}:{NumberText(note, "id")}" + (action is null or "created" or "submitted" ? "" : ":" + action);
                // SourceId example: comment 123 on #7, action "edited", gives
                // "pr_comment:owner/repo#7:123:edited". Action "created" gives
                // "pr_comment:owner/repo#7:123".
                draft = draft with
                {
                    Title = review
                        ? $"[{repo}] Review on #{n} by @{author}: {Str(note, "state")}"
                        : $"[{repo}] Comment on #{n} by @{author}",
                    Summary = Trunc(Str(note, "body"), 240) ?? "",
                    ContentType = "github." + kind,
                    Category = review ? "pr.review" : isPr ? "pr.comment" : "issue_comment",
                    Priority = "low",
                    SourceId = sourceId,
                    SourceUrl = Str(note, "html_url"),
                    CorrelationId = GitHubThreadMarker.Extract(Str(item, "body"))
                        ?? $"github:{(isPr ? "pr" : "issue")}:{repo}#{n}",
                    Tags = [repo!, isPr ? $"pr#{n}" : $"issue#{n}", review ? "review" : "comment"],
                };
                break;
            }

            case "push":
            {
                // Example: "refs/heads/main" gives branch "main". A tag ref such as "refs/tags/v1"
                // leaves branch null, so the title and tags use the full ref.
                var gitRef = Str(root, "ref") ?? "";
                var branch = gitRef.StartsWith("refs/heads/", StringComparison.Ordinal) ? gitRef["refs/heads/".Length..] : null;
                // Only three results are used: Total for the title, Parentless for
                // PushCommitCount, and HasParentless for the "direct-push" tag.
                var parentage = PushCommitParentage.Analyse(root);
                var forced = Bool(root, "forced");
                var tags = new List<string> { repo!, branch ?? gitRef };
                if (parentage.HasParentless) tags.Add("direct-push");
                // SourceId ends with the "after" commit, so the same push redelivered maps to the
                // same id.
                draft = draft with
                {
                    Title = $"[{repo}] Push to {branch ?? gitRef} by @{sender} ({parentage.Total} commits)",
                    Summary = Trunc(Str(root, "head_commit", "message"), 240) ?? "",
                    ContentType = "github.push",
                    Category = "push",
                    Priority = "low",
                    SourceId = $"push:{repo}:{gitRef}:{Str(root, "after")}",
                    SourceUrl = Str(root, "compare"),
                    CorrelationId = $"github:push:{repo}:{gitRef}",
                    Tags = tags,
                    // Only pushes to the default branch count toward the repository's unit of work;
                    // an empty value keeps other pushes from inheriting it.
                    UnitOfWork = branch is "main" or "master" ? null : string.Empty,
                    HeadBranch = branch,
                    ChangedPaths = ChangedPaths(root),
                    // Commits that came in through a pull request were already counted by its merge.
                    PushCommitCount = parentage.Parentless,
                    ConventionalCommitText = Str(root, "head_commit", "message"),
                    ForcedPush = forced,
                    ForcedPushBefore = forced ? Str(root, "before") : null,
                    ForcedPushAfter = forced ? Str(root, "after") : null,
                };
                break;
            }

            case "release":
            {
                var release = root.GetProperty("release");
                var tag = Str(release, "tag_name");
                // A release without a tag name is not filed, since the tag is part of its
                // aggregate key.
                if (string.IsNullOrEmpty(tag)) return null;
                // Example: tag "v1.2.0" in owner/repo gives "github:release:owner/repo:v1.2.0".
                // The child's CorrelationId reuses this key.
                var key = $"github:release:{repo}:{tag}";
                // ContentJson is a new document parsed from the release's raw text, so it does not
                // depend on the caller's document.
                var head = new RemoteSnapshot
                {
                    Source = "github",
                    Title = $"{repo} {tag}",
                    Summary = Str(release, "name") ?? "",
                    ContentJson = JsonDocument.Parse(release.GetRawText()),
                    Tags = [repo!, tag],
                    UnitOfWork = repo!,
                    SourceUrl = Str(release, "html_url") ?? "",
                };
                return new GitHubWebhookActivity(key, head, draft with
                {
                    Title = $"[{repo}] Release {tag} {action}",
                    Summary = Trunc(Str(release, "body"), 240) ?? "",
                    ContentType = "github.release",
                    Category = "release." + action,
                    SourceId = $"release:{repo}:{tag}:{action}:{deliveryId}",
                    SourceUrl = Str(release, "html_url"),
                    CorrelationId = key,
                    Tags = [repo!, tag, action ?? "event"],
                });
            }

            case "workflow_run" or "check_suite":
            {
                // The payload object is named after the event, so "workflow_run" and "check_suite"
                // both read their own property.
                var run = root.GetProperty(eventType);
                var conclusion = Str(run, "conclusion");
                var branch = Str(run, "head_branch");
                // The title falls back from conclusion to status to action, since an in-progress
                // run has no conclusion yet. Failure, timed_out and action_required raise priority
                // to high.
                draft = draft with
                {
                    Title = $"[{repo}] {Str(run, "name") ?? eventType} {conclusion ?? Str(run, "status") ?? action} on {branch ?? "?"}",
                    ContentType = "github." + eventType,
                    Category = "ci." + (conclusion ?? action),
                    Priority = conclusion is "failure" or "timed_out" or "action_required" ? "high" : "low",
                    SourceId = $"{eventType}:{repo}:{NumberText(run, "id")}:{action}",
                    SourceUrl = Str(run, "html_url"),
                    Tags = [repo!, branch ?? "?", conclusion ?? action ?? "event"],
                    HeadBranch = branch,
                };
                break;
            }

            case "deployment_status":
            {
                // State and environment default to "unknown" and "?", so a partial payload still
                // gets a title and tags.
                var state = Str(root, "deployment_status", "state") ?? "unknown";
                var environment = Str(root, "deployment", "environment") ?? "?";
                // Unlike the Str reads above, the SourceId reads deployment_status with
                // GetProperty and throws when that object is missing.
                draft = draft with
                {
                    Title = $"[{repo}] Deploy {state} → {environment}",
                    Summary = Str(root, "deployment_status", "description") ?? "",
                    ContentType = "github.deployment_status",
                    Category = "deployment." + state,
                    Priority = state is "failure" or "error" ? "high" : "low",
                    SourceId = $"deployment_status:{repo}:{NumberText(root.GetProperty("deployment_status"), "id")}",
                    SourceUrl = Str(root, "deployment_status", "target_url"),
                    Tags = [repo!, "state:" + state, "environment:" + environment],
                };
                break;
            }

            default:
                return null;
        }

        // Example: "owner/repo" files under "github:repo:owner/repo".
        var repoKey = "github:repo:" + repo;
        // The repository element read here is the one whose full_name was checked at entry.
        return new GitHubWebhookActivity(repoKey, GitHubAggregateFetcher.RepositorySnapshot(root.GetProperty("repository"), repo!), draft);
    }

    /// <summary>
    /// Returns null as soon as a step is not an object or lacks the key, and when the final value
    /// is not a string. A number leaf therefore also gives null.
    /// </summary>
    private static string? Str(JsonElement element, params string[] path)
    {
        foreach (var key in path)
        {
            if (element.ValueKind != JsonValueKind.Object || !element.TryGetProperty(key, out element)) return null;
        }
        return element.ValueKind == JsonValueKind.String ? element.GetString() : null;
    }

    /// <summary>
    /// Missing properties and numbers that are fractional or outside Int32 give 0. A non-number
    /// value makes TryGetInt32 throw InvalidOperationException.
    /// </summary>
    private static int Int(JsonElement element, string name)
        => element.TryGetProperty(name, out var v) && v.TryGetInt32(out var n) ? n : 0;

    /// <summary>
    /// Keeps the number's JSON text as written, so a large id such as 12345678901 is not truncated.
    /// Missing or non-numeric gives "?".
    /// </summary>
    private static string NumberText(JsonElement element, string name)
        => element.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetRawText() : "?";

    /// <summary>
    /// Only a JSON true counts; false, missing, null or the string "true" give false.
    /// </summary>
    private static bool Bool(JsonElement element, string name)
        => element.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.True;

    /// <summary>
    /// Example: [{"name":"bug"},{"id":1}] gives ["bug"]; entries without a string name are dropped.
    /// </summary>
    private static string[] Labels(JsonElement item)
        => item.TryGetProperty("labels", out var labels) && labels.ValueKind == JsonValueKind.Array
            ? labels.EnumerateArray().Select(l => Str(l, "name")).OfType<string>().ToArray()
            : [];

    /// <summary>Every path the push's commits added, modified or removed, once each.</summary>
    private static string[] ChangedPaths(JsonElement root)
    {
        if (!root.TryGetProperty("commits", out var commits) || commits.ValueKind != JsonValueKind.Array) return [];
        // An ordinal SortedSet removes duplicates across commits and orders the result. A file
        // modified in two commits appears once.
        var paths = new SortedSet<string>(StringComparer.Ordinal);
        foreach (var commit in commits.EnumerateArray())
        {
            foreach (var list in new[] { "added", "modified", "removed" })
            {
                // Non-object commits and non-array file lists are skipped, and non-string entries
                // are filtered out before GetString.
                if (commit.ValueKind == JsonValueKind.Object && commit.TryGetProperty(list, out var files) && files.ValueKind == JsonValueKind.Array)
                    paths.UnionWith(files.EnumerateArray().Where(f => f.ValueKind == JsonValueKind.String).Select(f => f.GetString()!));
            }
        }
        return [.. paths];
    }

    private static string? Trunc(string? s, int max)
    {
        // Blank text becomes null, so callers can fall back with ??.
        if (string.IsNullOrWhiteSpace(s)) return null;
        s = s.Trim();
        // Example: a 300-character body with max 240 becomes its first 240 characters plus "…",
        // 241 in all.
        return s.Length <= max ? s : s[..max] + "…";
    }
}
