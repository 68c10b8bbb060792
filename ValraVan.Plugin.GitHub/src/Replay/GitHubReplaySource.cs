/*
 * Serves GitHub catch-up by listing the token's repositories as containers, paging through a
 * repository's issues and pull requests as items, and replaying one item into an inbox aggregate
 * shared by its whole repository. Replaying first fetches the item's current snapshot, then makes
 * sure the repo-level aggregate exists, then attaches each comment as an event. Item ids are
 * produced by ListItemsAsync as "pr:<n>" or "issue:<n>" and parsed back by ReplayItemAsync. Every
 * request goes through GetWithRetryAsync, which waits out rate limits and retries server errors.
 * Repository and comment paging follow the Link header through ParseNextLink, while item paging
 * uses a numeric page cursor.
 */
using System.Globalization;
using System.Text.Json;
using ValraVan.Application.Abstractions.Inbox;
using ValraVan.Domain.Inbox;
using ValraVan.Plugin.Abstractions;
using ValraVan.Plugin.GitHub.Handlers;
using ValraVan.Plugin.GitHub.Internal;
using Microsoft.Extensions.Logging;

namespace ValraVan.Plugin.GitHub.Replay;

/// <summary>
/// <see cref="IPluginReplaySource"/> implementation for GitHub catch-up —
/// see ADR-0149. Lists repos as containers and issues/PRs as items; replays
/// fetch the current state of a single item plus its entire comment thread
/// into the repository's inbox aggregate keyed by <c>github:repo:&lt;owner/repo&gt;</c>.
/// </summary>
public sealed class GitHubReplaySource : IPluginReplaySource
{
    /// <summary>
    /// Injected services are the only state; each public call asks the factory for a client built
    /// for the caller's scope, so nothing is cached between calls.
    /// </summary>
    private readonly IGitHubClientFactory _clients;
    private readonly IInboxAggregateStore _aggregates;
    private readonly ILogger<GitHubReplaySource> _logger;

    public GitHubReplaySource(
        IGitHubClientFactory clients,
        IInboxAggregateStore aggregates,
        ILogger<GitHubReplaySource> logger)
    {
        _clients = clients;
        _aggregates = aggregates;
        _logger  = logger;
    }

    /// <summary>
    /// "github" matches the Source written on snapshots and drafts and the prefix of every
    /// aggregate key built here.
    /// </summary>
    public string PluginKey    => "github";
    public string DisplayName  => "GitHub";
    public string ContainerLabel => "repository";
    public string ItemLabel    => "issue or pull request";

    public async Task<IReadOnlyList<ReplayContainerInfo>> ListContainersAsync(
        ScopeContext scope,
        CancellationToken ct = default)
    {
        var (client, _) = await _clients.CreateAsync(scope, ct);
        var repos = new List<ReplayContainerInfo>();

        // GitHub pagination is Link-header based. Use /user/repos so the token
        // sees private repos too.
        string? nextUrl = "/user/repos?per_page=100&sort=updated&affiliation=owner,collaborator,organization_member";
        // Stops when no next link remains or cancellation is requested, returning whatever
        // repositories were collected so far.
        while (!string.IsNullOrEmpty(nextUrl) && !ct.IsCancellationRequested)
        {
            using var response = await GetWithRetryAsync(client, nextUrl, progress: null, ct);
            if (!response.IsSuccessStatusCode)
            {
                // A failed page is logged and ends the listing without throwing, so earlier pages
                // are still returned.
                _logger.LogWarning("GitHub /user/repos returned HTTP {Status}", (int)response.StatusCode);
                break;
            }
            await using var stream = await response.Content.ReadAsStreamAsync(ct);
            using var doc = await JsonDocument.ParseAsync(stream, cancellationToken: ct);
            if (doc.RootElement.ValueKind != JsonValueKind.Array) break;

            foreach (var repo in doc.RootElement.EnumerateArray())
            {
                var fullName = repo.TryGetProperty("full_name", out var f) && f.ValueKind == JsonValueKind.String
                    ? f.GetString() : null;
                // Entries without a string full_name are skipped, because that name becomes the
                // container id.
                if (string.IsNullOrEmpty(fullName)) continue;
                int? openIssues = repo.TryGetProperty("open_issues_count", out var oc) && oc.ValueKind == JsonValueKind.Number
                    ? oc.GetInt32() : null;
                // full_name ("owner/repo") is both the id and the display name; ListItemsAsync and
                // ReplayItemAsync later validate exactly this id before putting it into URLs.
                repos.Add(new ReplayContainerInfo(fullName, fullName, openIssues));
            }
            nextUrl = ParseNextLink(response.Headers.TryGetValues("Link", out var lh) ? lh.FirstOrDefault() : null);
        }
        return repos;
    }

    public async Task<ReplayItemsPage> ListItemsAsync(
        ScopeContext scope,
        string containerId,
        string? cursor,
        CancellationToken ct = default)
    {
        // Throws ArgumentException before any network call if the id isn't a valid owner/repo,
        // which also keeps it safe to interpolate into the path below.
        GitHubRepoSpec.Validate(containerId, nameof(containerId));
        var (client, _) = await _clients.CreateAsync(scope, ct);

        // Cursor is the GitHub-level page number (1-indexed) — /issues?state=all
        // returns both issues AND PRs in one chronologically-sorted stream;
        // we tag them in the ID so ReplayItemAsync can disambiguate.
        var page = int.TryParse(cursor, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) ? n : 1;
        // A missing or non-numeric cursor falls back to page 1, so the first call passes a null
        // cursor.
        var url = $"/repos/{containerId}/issues?state=all&per_page=100&page={page}";

        using var response = await GetWithRetryAsync(client, url, progress: null, ct);
        if (!response.IsSuccessStatusCode)
        {
            var body = await response.Content.ReadAsStringAsync(ct);
            _logger.LogWarning(
                "GitHub /issues failed for {Repo} page {Page}: HTTP {Status} — {Body}",
                containerId, page, (int)response.StatusCode, Trunc(body, 400));
            // On failure the page is empty and the next cursor is null, which ends paging for this
            // container.
            return new ReplayItemsPage(Array.Empty<ReplayItemInfo>(), null, 0);
        }

        await using var stream = await response.Content.ReadAsStreamAsync(ct);
        using var doc = await JsonDocument.ParseAsync(stream, cancellationToken: ct);

        var items = new List<ReplayItemInfo>();
        if (doc.RootElement.ValueKind == JsonValueKind.Array)
        {
            foreach (var el in doc.RootElement.EnumerateArray())
            {
                if (!el.TryGetProperty("number", out var numEl) || !numEl.TryGetInt32(out var num))
                    continue;
                var title = el.TryGetProperty("title", out var t) && t.ValueKind == JsonValueKind.String
                    ? t.GetString() ?? "(no title)"
                    : "(no title)";
                // Only the presence of a pull_request property marks an entry as a PR; its value
                // is never read.
                var isPr = el.TryGetProperty("pull_request", out _);
                // For example, entry 42 with pull_request gives "pr:42" and entry 7 without it
                // gives "issue:7"; ReplayItemAsync splits on the first colon to recover these.
                var itemId = (isPr ? "pr" : "issue") + ":" + num;
                var label = $"#{num} {title}";
                items.Add(new ReplayItemInfo(itemId, label, isPr ? "pull request" : "issue"));
            }
        }

        // "There's another page" = Link header has rel="next". Link can be
        // absent on the last page.
        var hasNext = ParseNextLink(response.Headers.TryGetValues("Link", out var linkHeaders)
            ? linkHeaders.FirstOrDefault() : null) is not null;
        // The next link is only tested for presence and its URL is discarded; the cursor is just
        // the page number plus one, for example "3" after page 2.
        var nextCursorOut = hasNext ? (page + 1).ToString(CultureInfo.InvariantCulture) : null;
        return new ReplayItemsPage(items, nextCursorOut, null);
    }

    public async Task<ReplayItemResult> ReplayItemAsync(
        ScopeContext scope,
        string containerId,
        string itemId,
        IProgress<ReplayProgress>? progress = null,
        CancellationToken ct = default)
    {
        // Parse the synthetic itemId shape back into (kind, number).
        var parts = itemId.Split(':', 2);
        // "pr:42" yields number 42; ids without a colon or with a non-integer tail are rejected
        // before any request is made.
        if (parts.Length != 2 || !int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var number))
            return new ReplayItemResult(false, null, "Bad itemId shape: " + itemId, 0);
        if (!GitHubRepoSpec.IsValid(containerId))
            return new ReplayItemResult(false, null, "Bad containerId: " + containerId, 0);
        // Any prefix other than "pr" is treated as an issue.
        var isPr = parts[0] == "pr";

        // Everything that touches the network runs inside this block, so any failure other than
        // cancellation becomes an unsuccessful result instead of an exception.
        try
        {
            var (client, _) = await _clients.CreateAsync(scope, ct);
            progress?.Report(new ReplayProgress("fetching item", null, null, null));

            // 1) Snapshot the issue/PR itself.
            var snapUrl = isPr
                ? $"/repos/{containerId}/pulls/{number}"
                : $"/repos/{containerId}/issues/{number}";
            string snapJson;
            // The body is read into a string inside the using block, so the response is released
            // before parsing; 404 gets its own message, separate from other failing statuses.
            using (var snapResponse = await GetWithRetryAsync(client, snapUrl, progress, ct))
            {
                if (snapResponse.StatusCode == System.Net.HttpStatusCode.NotFound)
                    return new ReplayItemResult(false, null, $"{itemId}: 404 not found", 0);
                if (!snapResponse.IsSuccessStatusCode)
                    return new ReplayItemResult(
                        false, null,
                        $"{itemId}: HTTP {(int)snapResponse.StatusCode}", 0);
                snapJson = await snapResponse.Content.ReadAsStringAsync(ct);
            }

            using var snapDoc = JsonDocument.Parse(snapJson);
            var snapRoot = snapDoc.RootElement;
            var title = snapRoot.TryGetProperty("title", out var t) && t.ValueKind == JsonValueKind.String
                ? t.GetString() ?? "(no title)" : "(no title)";
            var body = snapRoot.TryGetProperty("body", out var b) && b.ValueKind == JsonValueKind.String
                ? b.GetString() : null;
            // Unlike Trunc, this cuts a body longer than 500 characters to its first 500 with no
            // ellipsis and no trimming; a null body stays null.
            var bodySummary = body is { Length: > 500 } ? body[..500] : body;
            // A timestamp without an offset is taken as UTC, and one with an offset is converted
            // to UTC; an unparseable value throws and is turned into a failed result by the catch
            // below.
            DateTime? updatedAt = snapRoot.TryGetProperty("updated_at", out var ua) && ua.ValueKind == JsonValueKind.String
                ? DateTime.Parse(ua.GetString()!, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal)
                : (DateTime?)null;

            // 2) Create or update the aggregate.
            var aggregateKey = $"github:repo:{containerId}";
            var seedTitle = $"[{containerId}] {(isPr ? "PR" : "Issue")} #{number}: {title}";
            // ContentJson gets its own parsed copy, so it doesn't depend on snapDoc, which is
            // disposed when this method returns.
            var snapshot = new RemoteSnapshot
            {
                Source = "github",
                Title = seedTitle,
                Summary = bodySummary,
                Priority = "medium",
                ContentJson = JsonDocument.Parse(snapRoot.GetRawText()),
                RemoteUpdatedAt = updatedAt,
                Tags = new[] { containerId, isPr ? $"pr#{number}" : $"issue#{number}" },
            };
            // The key has the repo shape "github:repo:owner/repo", which
            // GitHubAggregateKeyParser.TryParseUnitOfWork accepts, so all issues and PRs of one
            // repository land in the same aggregate.
            var scopeTenant = scope.TenantId;
            // The factory hands over the snapshot with the bare repo name as title and the
            // item-specific summary, content, tags and timestamp cleared, so the seed carries no
            // details of the one item being replayed.
            var aggregate = await _aggregates.GetOrCreateAsync(
                scopeTenant, aggregateKey,
                _ => Task.FromResult(snapshot with
                {
                    Title = containerId,
                    Summary = null,
                    ContentJson = null,
                    Tags = null,
                    RemoteUpdatedAt = null,
                }),
                ct);

            // 3) Fetch all comments and attach each with dedup via SourceId.
            progress?.Report(new ReplayProgress("fetching comments", null, null, null));
            // PRs share the issue number space, so the issue comments endpoint serves both kinds.
            var commentsUrl = $"/repos/{containerId}/issues/{number}/comments?per_page=100";
            var attached = await AttachCommentsAsync(
                client, commentsUrl, aggregateKey, scope, containerId, number, isPr, progress, ct);

            _logger.LogInformation(
                "GitHub replay: {Container}#{Item} → aggregate {AggId}, {Children} comments attached",
                containerId, itemId, aggregate.Id, attached);

            // Success is reported even when fetching comments failed part-way, because
            // AttachCommentsAsync stops quietly and returns only what it managed to attach.
            return new ReplayItemResult(true, aggregateKey, null, attached);
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "GitHubReplaySource: replay failed for {Container}#{Item}", containerId, itemId);
            return new ReplayItemResult(false, null, ex.Message, 0);
        }
    }

    /// <summary>
    /// Pages through the comment list by following Link headers and returns how many comments the
    /// store accepted.
    /// </summary>
    private async Task<int> AttachCommentsAsync(
        HttpClient client,
        string firstUrl,
        string aggregateKey,
        ScopeContext scope,
        string repo,
        int number,
        bool isPr,
        IProgress<ReplayProgress>? progress,
        CancellationToken ct)
    {
        int attached = 0;
        string? nextUrl = firstUrl;
        var contentType = isPr ? "github.pr_comment" : "github.issue_comment";
        // Has the same shape TryParse reads, for example "github:pr:owner/repo#42", so every
        // comment can be related back to its PR or issue.
        var correlationId = $"github:{(isPr ? "pr" : "issue")}:{repo}#{number}";

        while (!string.IsNullOrEmpty(nextUrl) && !ct.IsCancellationRequested)
        {
            using var response = await GetWithRetryAsync(client, nextUrl, progress, ct);
            if (!response.IsSuccessStatusCode)
            {
                _logger.LogDebug(
                    "GitHub comments fetch failed for {Repo}#{Number}: HTTP {Status}",
                    repo, number, (int)response.StatusCode);
                break;
            }

            await using var stream = await response.Content.ReadAsStreamAsync(ct);
            using var doc = await JsonDocument.ParseAsync(stream, cancellationToken: ct);
            // A failing status or a non-array body ends paging, leaving the count of what was
            // already attached.
            if (doc.RootElement.ValueKind != JsonValueKind.Array) break;

            foreach (var el in doc.RootElement.EnumerateArray())
            {
                // Checked for each comment, so a cancelled replay stops mid-page with an exception
                // rather than returning a partial count.
                ct.ThrowIfCancellationRequested();

                // A comment without a numeric id gets "?" in place of its id.
                var commentId = el.TryGetProperty("id", out var idEl) && idEl.ValueKind == JsonValueKind.Number
                    ? idEl.GetInt64().ToString(CultureInfo.InvariantCulture) : "?";
                var author = el.TryGetProperty("user", out var user) && user.ValueKind == JsonValueKind.Object
                    && user.TryGetProperty("login", out var loginEl) && loginEl.ValueKind == JsonValueKind.String
                    ? loginEl.GetString() : "unknown";
                var commentBody = el.TryGetProperty("body", out var bodyEl) && bodyEl.ValueKind == JsonValueKind.String
                    ? bodyEl.GetString() : null;
                var htmlUrl = el.TryGetProperty("html_url", out var urlEl) && urlEl.ValueKind == JsonValueKind.String
                    ? urlEl.GetString() : null;

                var draft = new InboxItemDraft
                {
                    Title = $"[{repo}] Comment on #{number} by @{author}",
                    Summary = Trunc(commentBody, 240),
                    ContentType = contentType,
                    ContentJson = el.GetRawText(),
                    Source = "github",
                    SourceId = (isPr ? "pr_comment:" : "issue_comment:") + repo + "#" + number + ":" + commentId,
                    Category = isPr ? "pr.comment" : "issue_comment",
                    Priority = "low",
                    Tags = new[] { repo, isPr ? $"pr#{number}" : $"issue#{number}", "comment" },
                    CorrelationId = correlationId,
                    SourceUrl = string.IsNullOrEmpty(htmlUrl) ? null : htmlUrl,
                };

                // attached counts only calls that returned normally; a rejected comment is logged
                // and the loop moves on to the next one.
                try
                {
                    await _aggregates.AttachEventAsync(scope.TenantId, aggregateKey, draft, ct);
                    attached++;
                }
                catch (Exception ex)
                {
                    // UNIQUE (tenant_id, source, source_id) catches re-runs.
                    _logger.LogDebug(ex, "Skipped duplicate/failed comment {Id} on {Repo}#{Number}",
                        commentId, repo, number);
                }
            }

            nextUrl = ParseNextLink(response.Headers.TryGetValues("Link", out var lh) ? lh.FirstOrDefault() : null);
        }

        return attached;
    }

    /// <summary>
    /// GitHub-specific HTTP wrapper that understands primary vs secondary
    /// rate limits and the Retry-After / X-RateLimit-Reset headers.
    /// </summary>
    private static async Task<HttpResponseMessage> GetWithRetryAsync(
        HttpClient client,
        string url,
        IProgress<ReplayProgress>? progress,
        CancellationToken ct)
    {
        // attempt rises on every request, including those that followed a rate-limit wait, so such
        // waits use up part of the three server-error retries.
        var attempt = 0;
        while (true)
        {
            attempt++;
            var response = await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct);

            // 403 = primary exhausted OR secondary content-creation limit.
            if (response.StatusCode == System.Net.HttpStatusCode.Forbidden)
            {
                // The primary limit is recognised only when the remaining count is exactly "0" and
                // the reset header parses as Unix seconds.
                if (response.Headers.TryGetValues("X-RateLimit-Remaining", out var rlVals)
                    && rlVals.FirstOrDefault() == "0"
                    && response.Headers.TryGetValues("X-RateLimit-Reset", out var reVals)
                    && long.TryParse(reVals.FirstOrDefault(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var resetEpoch))
                {
                    // One extra second is added past the reset; a reset 30s away gives about 31s.
                    // If the reset has already passed, control falls through to the Retry-After
                    // check.
                    var wait = DateTimeOffset.FromUnixTimeSeconds(resetEpoch) - DateTimeOffset.UtcNow + TimeSpan.FromSeconds(1);
                    if (wait > TimeSpan.Zero)
                    {
                        progress?.Report(new ReplayProgress("throttled", null, null,
                            $"GitHub rate limit hit; waiting {wait.TotalSeconds:F0}s for reset"));
                        // Each response the caller will never see is disposed before waiting.
                        response.Dispose();
                        await Task.Delay(wait, ct);
                        continue;
                    }
                }
                // Only a relative Retry-After is honoured; an absolute date leaves Delta null, and
                // the 403 is then returned as is.
                if (response.Headers.RetryAfter?.Delta is { } retryAfter && retryAfter > TimeSpan.Zero)
                {
                    progress?.Report(new ReplayProgress("throttled", null, null,
                        $"GitHub secondary limit; waiting {retryAfter.TotalSeconds:F0}s"));
                    response.Dispose();
                    await Task.Delay(retryAfter, ct);
                    continue;
                }
            }

            // Backoff is 1s, 2s, then 4s for attempts 1 to 3; a fourth 5xx is returned to the
            // caller.
            if ((int)response.StatusCode >= 500 && attempt <= 3)
            {
                var backoff = TimeSpan.FromSeconds(Math.Pow(2, attempt - 1));
                progress?.Report(new ReplayProgress("retry", null, null,
                    $"GitHub {(int)response.StatusCode}, retrying in {backoff.TotalSeconds:F0}s (attempt {attempt}/{3})"));
                response.Dispose();
                await Task.Delay(backoff, ct);
                continue;
            }

            // The caller owns the response and must dispose it, and any status that isn't retried,
            // other 4xx codes included, arrives here unchanged.
            return response;
        }
    }

    /// <summary>
    /// Given `&lt;U2&gt;; rel="next", &lt;U5&gt;; rel="last"`, this returns "U2"; it returns null
    /// when the header is absent or has no next entry.
    /// </summary>
    private static string? ParseNextLink(string? linkHeader)
    {
        if (string.IsNullOrEmpty(linkHeader)) return null;
        foreach (var part in linkHeader.Split(','))
        {
            var trimmed = part.Trim();
            if (!trimmed.Contains("rel=\"next\"", StringComparison.Ordinal)) continue;
            var lt = trimmed.IndexOf('<');
            var gt = trimmed.IndexOf('>');
            if (lt >= 0 && gt > lt)
                return trimmed[(lt + 1)..gt];
        }
        return null;
    }

    private static string? Trunc(string? s, int max)
    {
        // Null, empty or whitespace-only text gives null, so no blank summary is stored.
        if (string.IsNullOrWhiteSpace(s)) return null;
        s = s.Trim();
        // Length is checked after trimming; 300 characters with max 240 become the first 240 plus
        // "…", 241 in total.
        return s.Length <= max ? s : s[..max] + "…";
    }
}
