/*
 * Reads the current state of a GitHub item named by an aggregate key and turns it into a
 * RemoteSnapshot. FetchAsync parses the key first, so an unrecognised key returns null before any
 * client is created or request sent; it then GETs the REST path for the kind. A 404 becomes null,
 * a rate limit becomes RemoteFetchUnavailableException with a retry time, and any other failure
 * throws. Issue, pull-request and release documents are projected inline. Repository documents
 * trigger two open-work list calls and are projected by RepositorySnapshot, which rebuilds the
 * content with counts, lists and collection URLs.
 */
using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;
using ValraVan.Domain.Inbox;
using ValraVan.Plugin.Abstractions;
using ValraVan.Plugin.Abstractions.Inbox;
using ValraVan.Plugin.GitHub.Handlers;
using ValraVan.Plugin.GitHub.Internal;
using Microsoft.Extensions.Logging;

namespace ValraVan.Plugin.GitHub.Inbox;

/// <summary>
/// Fetches a GitHub delivery aggregate's head on demand — the GitHub half of
/// continuous detail refresh. A webhook old enough to open a thread may have
/// been superseded by later commits; the works endpoint re-fetches from GitHub
/// at read time, id-addressed by the aggregate key.
/// <para>
/// <b>Credential and host come from <see cref="IGitHubClientFactory"/></b> —
/// never a literal and never a request parameter.
/// </para>
/// </summary>
public sealed class GitHubAggregateFetcher : IInboxAggregateRemoteFetcher
{
    /// <summary>
    /// Yields an HttpClient per scope; only the first element of the tuple it returns is used.
    /// </summary>
    private readonly IGitHubClientFactory _clients;
    private readonly ILogger<GitHubAggregateFetcher> _logger;

    public GitHubAggregateFetcher(IGitHubClientFactory clients, ILogger<GitHubAggregateFetcher> logger)
    {
        _clients = clients;
        _logger = logger;
    }

    /// <inheritdoc />
    public string Source => "github";

    /// <inheritdoc />
    public async Task<RemoteSnapshot?> FetchAsync(string aggregateKey, ScopeContext scope, CancellationToken ct)
    {
        // Parsing comes before the client is created, so a malformed key costs no network call.
        var parsed = ParseKey(aggregateKey);
        if (parsed is null)
        {
            _logger.LogDebug("GitHubAggregateFetcher: unrecognised key shape {Key}", aggregateKey);
            return null;
        }

        var (repo, number, kind) = parsed.Value;
        var (client, _) = await _clients.CreateAsync(scope, ct);
        // For example "github:pr:owner/app#12" gives "/repos/owner/app/pulls/12", and
        // "github:release:owner/app:v1.2" gives "/repos/owner/app/releases/tags/v1.2"; the
        // repository kind falls through to "/repos/owner/app".
        var path = kind == GitHubAggregateKind.PullRequest
            ? $"/repos/{repo}/pulls/{number}"
            : kind == GitHubAggregateKind.Issue
            ? $"/repos/{repo}/issues/{number}"
            : kind == GitHubAggregateKind.Release
            ? $"/repos/{repo}/releases/tags/{ReleaseTag(aggregateKey)}"
            : $"/repos/{repo}";

        using var response = await client.GetAsync(path, ct);
        // This check must precede EnsureSuccessStatusCode, which would otherwise throw for 404.
        if (response.StatusCode == HttpStatusCode.NotFound)
        {
            // Deleted or renamed upstream.
            return null;
        }

        // A 429, or a 403 carrying Retry-After or X-RateLimit-Remaining "0", is turned into a
        // retryable exception here, before EnsureSuccessStatusCode would throw a plain
        // HttpRequestException for it.
        var retryAfter = RateLimited(response);
        if (retryAfter is not null)
        {
            throw new RemoteFetchUnavailableException(
                $"GitHub rate limit reached while reading {aggregateKey}.") { RetryAfter = retryAfter };
        }

        // Any remaining non-success status, including a 403 that is not a rate limit, throws to
        // the caller.
        response.EnsureSuccessStatusCode();
        await using var stream = await response.Content.ReadAsStreamAsync(ct);
        using var document = await JsonDocument.ParseAsync(stream, cancellationToken: ct);
        var root = document.RootElement;

        // The two list calls run only for repositories. Their failures yield null lists, but a
        // rate limit on either one throws and fails the whole fetch.
        if (kind == GitHubAggregateKind.Repository)
        {
            // Drift signal rides with the document — open PR/issue counts plus
            // the listed open items.
            var openPulls = await OpenWorkAsync(client, $"/repos/{repo}/pulls?state=open&per_page=50", ct);
            var openIssues = await OpenWorkAsync(client, $"/repos/{repo}/issues?state=open&per_page=50", ct);
            return RepositorySnapshot(root, repo, openPulls, openIssues);
        }

        var title = root.TryGetProperty("title", out var titleEl) && titleEl.ValueKind == JsonValueKind.String
            ? titleEl.GetString()
            : null;
        var body = root.TryGetProperty("body", out var bodyEl) && bodyEl.ValueKind == JsonValueKind.String
            ? bodyEl.GetString()
            : null;
        // Summary truncation: an 800-character body keeps its first 500 characters; a missing or
        // non-string body stays null.
        var summary = body is { Length: > 500 } ? body[..500] : body;
        // A missing or empty title yields "owner/app#12"; a title of "Fix crash" yields
        // "owner/app#12 — Fix crash".
        var headline = string.IsNullOrEmpty(title) ? $"{repo}#{number}" : $"{repo}#{number} — {title}";
        // AssumeUniversal with AdjustToUniversal reads a zone-less timestamp as UTC and returns a
        // DateTime whose Kind is Utc.
        DateTime? remoteUpdatedAt = root.TryGetProperty("updated_at", out var updatedAt) && updatedAt.ValueKind == JsonValueKind.String
            ? DateTime.Parse(updatedAt.GetString()!, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal)
            : null;

        // ContentJson is re-parsed from the raw text because the document behind root is disposed
        // when this method returns, which would invalidate root.
        return new RemoteSnapshot
        {
            Source = Source,
            Title = headline,
            Summary = summary,
            Priority = MapPriority(root),
            ContentJson = JsonDocument.Parse(root.GetRawText()),
            SourceUrl = Str(root, "html_url"),
            RemoteUpdatedAt = remoteUpdatedAt,
            RemoteVersion = null,
            UnitOfWork = repo,
        };
    }

    /// <summary>
    /// Priority from GitHub's label vocabulary, taken off the typed fetch rather
    /// than a separate list call. Labels arrive as objects with <c>name</c> on
    /// GitHub.com, as bare strings in some serialisations.
    /// </summary>
    private static string MapPriority(JsonElement root)
    {
        // Documents without a labels array default to "medium".
        if (!root.TryGetProperty("labels", out var labels) || labels.ValueKind != JsonValueKind.Array)
        {
            return "medium";
        }

        // The first label that matches decides, in array order: ["p3","p0"] gives "low". Matching
        // is case-insensitive, so "Priority/High" gives "high". If no label matches, the result
        // falls through to "medium".
        foreach (var label in labels.EnumerateArray())
        {
            string? name;
            if (label.ValueKind == JsonValueKind.Object &&
                label.TryGetProperty("name", out var nameEl) && nameEl.ValueKind == JsonValueKind.String)
            {
                name = nameEl.GetString();
            }
            else
            {
                // Bare string labels are accepted too. Other kinds give null and are skipped.
                name = label.ValueKind == JsonValueKind.String ? label.GetString() : null;
            }

            if (string.IsNullOrEmpty(name))
            {
                continue;
            }

            switch (name.ToLowerInvariant())
            {
                case "priority/high" or "p0" or "p1":
                    return "high";
                case "priority/low" or "p3" or "p4":
                    return "low";
            }
        }

        return "medium";
    }

    /// <summary>
    /// Open pull requests or issues via a per_page-bounded list call; null when
    /// the call fails or the answer is unusable — the snapshot stays intact.
    /// </summary>
    private static async Task<IReadOnlyList<GitHubOpenItem>?> OpenWorkAsync(
        HttpClient client, string path, CancellationToken ct)
    {
        // Only HttpRequestException is caught, so cancellation still propagates to the caller.
        HttpResponseMessage response;
        try
        {
            response = await client.GetAsync(path, ct).ConfigureAwait(false);
        }
        catch (HttpRequestException)
        {
            return null;
        }

        // Unlike other failures, a rate limit is not swallowed into null. It throws so the whole
        // fetch reports unavailability with a retry time.
        var retryAfter = RateLimited(response);
        if (retryAfter is not null)
        {
            throw new RemoteFetchUnavailableException(
                $"GitHub rate limit reached while listing {path}.") { RetryAfter = retryAfter };
        }

        if (!response.IsSuccessStatusCode)
        {
            return null;
        }

        JsonDocument document;
        // A body that is not valid JSON yields null instead of an exception.
        try
        {
            await using var stream = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
            document = await JsonDocument.ParseAsync(stream, cancellationToken: ct).ConfigureAwait(false);
        }
        catch (JsonException)
        {
            return null;
        }

        // Each item keeps strings copied out by GetString rather than JsonElements, so the list
        // stays usable after the document is disposed.
        using (document)
        {
            // An object or other non-array answer yields null.
            if (document.RootElement.ValueKind != JsonValueKind.Array)
            {
                return null;
            }

            var items = new List<GitHubOpenItem>();
            foreach (var element in document.RootElement.EnumerateArray())
            {
                // The issues endpoint also returns pull requests; skip them.
                if (element.TryGetProperty("pull_request", out _))
                {
                    continue;
                }

                // A missing or non-Int32 number is recorded as 0.
                var number = element.TryGetProperty("number", out var n) && n.TryGetInt32(out var value) ? value : 0;
                items.Add(new GitHubOpenItem(
                    number,
                    Str(element, "title"),
                    element.TryGetProperty("user", out var user) ? Str(user, "login") : null,
                    Str(element, "updated_at"),
                    Str(element, "html_url")));
            }

            return items;
        }
    }

    /// <summary>
    /// Snapshot content for repository aggregates — the raw document plus
    /// open-work counts, lists and collection URLs. Null when the document is
    /// not an object.
    /// </summary>
    private static JsonDocument? RepositoryContent(
        JsonElement repository,
        IReadOnlyList<GitHubOpenItem>? openPullRequests,
        IReadOnlyList<GitHubOpenItem>? openIssues)
    {
        // Content is null for a non-object document, even though the snapshot itself is still
        // produced.
        if (repository.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        // Every original property is copied through unchanged, and the open-work fields and
        // collection URLs are appended after them.
        using var stream = new MemoryStream();
        using (var writer = new Utf8JsonWriter(stream))
        {
            writer.WriteStartObject();
            foreach (var property in repository.EnumerateObject())
            {
                property.WriteTo(writer);
            }

            WriteOpenWork(writer, "openPullRequests", "openPullRequestCount", openPullRequests);
            WriteOpenWork(writer, "openIssuesList", "openIssueCount", openIssues);

            if (repository.TryGetProperty("html_url", out var htmlUrl) &&
                htmlUrl.ValueKind == JsonValueKind.String)
            {
                var baseUrl = htmlUrl.GetString();
                if (!string.IsNullOrEmpty(baseUrl))
                {
                    // Trimming the slash avoids a doubled separator: an html_url ending in
                    // "owner/app/" becomes "owner/app/pulls" and "owner/app/issues".
                    baseUrl = baseUrl.TrimEnd('/');
                    writer.WriteString("openPullRequestsUrl", baseUrl + "/pulls");
                    writer.WriteString("openIssuesUrl", baseUrl + "/issues");
                }
            }

            writer.WriteEndObject();
        }

        // The writer's using block has ended here, so its buffered output has been flushed to the
        // stream before ToArray reads it.
        return JsonDocument.Parse(stream.ToArray());
    }

    private static void WriteOpenWork(Utf8JsonWriter writer, string listName, string countName, IReadOnlyList<GitHubOpenItem>? items)
    {
        // A null list writes neither the count nor the array. An empty list writes a count of 0
        // and []. Readers can therefore tell "unknown" apart from "none".
        if (items is null)
        {
            return; // list unavailable — leave untouched
        }

        // The count is the length of the fetched list, so it is capped by per_page=50. For issues
        // it is further reduced by the pull requests skipped earlier.
        writer.WriteNumber(countName, items.Count);
        writer.WriteStartArray(listName);
        foreach (var item in items)
        {
            writer.WriteStartObject();
            writer.WriteNumber("number", item.Number);
            // Null fields are omitted, not written as JSON null. The number field is always
            // written.
            if (item.Title is not null) writer.WriteString("title", item.Title);
            if (item.Author is not null) writer.WriteString("author", item.Author);
            if (item.UpdatedAt is not null) writer.WriteString("updatedAt", item.UpdatedAt);
            if (item.Url is not null) writer.WriteString("url", item.Url);
            writer.WriteEndObject();
        }

        writer.WriteEndArray();
    }

    /// <summary>
    /// Returns null for a missing property or a non-string value, so a number or null in the JSON
    /// never throws.
    /// </summary>
    private static string? Str(JsonElement element, string property) =>
        element.TryGetProperty(property, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;

    /// <summary>
    /// Pure projection of a GitHub repository document onto the inbox content
    /// shape — name, description, the repository's <c>pushed_at</c> activity
    /// (falling back to <c>updated_at</c>).
    /// </summary>
    public static RemoteSnapshot RepositorySnapshot(
        JsonElement repository,
        string fullName,
        IReadOnlyList<GitHubOpenItem>? openPullRequests = null,
        IReadOnlyList<GitHubOpenItem>? openIssues = null)
    {
        // Used by FetchAsync for repository keys. Priority, RemoteVersion and UnitOfWork are not
        // assigned here.
        var description = repository.TryGetProperty("description", out var descriptionElement) && descriptionElement.ValueKind == JsonValueKind.String
            ? descriptionElement.GetString()
            : null;
        // pushed_at wins. updated_at is used only when pushed_at is absent or not a string.
        var pushedAt = repository.TryGetProperty("pushed_at", out var pushedAtElement) && pushedAtElement.ValueKind == JsonValueKind.String
            ? pushedAtElement.GetString()
            : repository.TryGetProperty("updated_at", out var updatedAt) && updatedAt.ValueKind == JsonValueKind.String
                ? updatedAt.GetString()
                : null;
        var snapshot = new RemoteSnapshot
        {
            Source = "github",
            Title = fullName,
            Summary = description,
            ContentJson = RepositoryContent(repository, openPullRequests, openIssues),
            SourceUrl = Str(repository, "html_url"),
        };

        // TryParse returns false for a null or unparsable value, leaving RemoteUpdatedAt null
        // without throwing.
        snapshot = snapshot with
        {
            RemoteUpdatedAt = DateTime.TryParse(
                pushedAt,
                CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
                out var parsed)
                ? parsed
                : null,
        };

        return snapshot;
    }

    /// <summary>
    /// The moment a rate-limited response permits retrying — Retry-After or
    /// X-RateLimit-Reset — or null for any other outcome.
    /// </summary>
    private static DateTimeOffset? RateLimited(HttpResponseMessage response)
    {
        // Rate-limit test: 429 qualifies outright, while 403 qualifies only with a Retry-After
        // header or a first X-RateLimit-Remaining value of "0". Every other status returns null.
        if (response.StatusCode != HttpStatusCode.TooManyRequests &&
            !(response.StatusCode == HttpStatusCode.Forbidden &&
              (response.Headers.RetryAfter is not null ||
               (response.Headers.TryGetValues("X-RateLimit-Remaining", out var remaining) &&
                remaining.FirstOrDefault() == "0"))))
        {
            return null;
        }

        // Precedence is Retry-After as a delay, then Retry-After as a date, then X-RateLimit-Reset
        // in Unix seconds. For example, "Retry-After: 30" gives now plus 30 seconds.
        if (response.Headers.RetryAfter?.Delta is { } delta)
        {
            return DateTimeOffset.UtcNow + delta;
        }

        if (response.Headers.RetryAfter?.Date is { } date)
        {
            return date;
        }

        if (response.Headers.TryGetValues("X-RateLimit-Reset", out var reset) &&
            long.TryParse(reset.FirstOrDefault(), out var epoch))
        {
            return DateTimeOffset.FromUnixTimeSeconds(epoch);
        }

        // A qualifying response with none of these headers still returns null, so callers do not
        // throw the rate-limit exception for it. FetchAsync then fails at EnsureSuccessStatusCode.
        return null;
    }

    /// <summary>
    /// The tag segment of a <c>github:release:owner/repo:&lt;tag&gt;</c> key,
    /// encoded for the release by-tag endpoint; empty when the key has none.
    /// </summary>
    private static string ReleaseTag(string aggregateKey)
    {
        // Uses the same last-colon split as ParseKey, so both agree on where the repository ends
        // and the tag begins.
        var parts = aggregateKey.Split(':', 3);
        var split = parts.Length == 3 ? parts[2].LastIndexOf(':') : -1;
        if (split <= 0)
        {
            return string.Empty;
        }

        // The tag is escaped as one path segment, so "v1/beta" becomes "v1%2Fbeta".
        return Uri.EscapeDataString(parts[2][(split + 1)..]);
    }

    /// <summary>
    /// The repository, number and kind off a GitHub aggregate key, or null when
    /// the key is not one of this source's shapes.
    /// </summary>
    private static (string Repo, int Number, GitHubAggregateKind Kind)? ParseKey(string aggregateKey)
    {
        // A limit of 3 keeps any further colons in the third part, which release keys rely on.
        var parts = aggregateKey.Split(':', 3);
        if (parts.Length != 3 || parts[0] != "github")
        {
            return null;
        }

        if (parts[1] == "repo")
        {
            // Repository keys carry no number, so 0 is used.
            return GitHubRepoSpec.IsValid(parts[2]) ? (parts[2], 0, GitHubAggregateKind.Repository) : null;
        }

        if (parts[1] == "release")
        {
            // Splitting at the last colon means "owner/app:v1.2" gives repo "owner/app" and tag
            // "v1.2". A leading colon (split 0) or a missing colon is rejected.
            var split = parts[2].LastIndexOf(':');
            if (split <= 0)
            {
                return null;
            }

            var releaseRepo = parts[2][..split];
            var releaseTag = parts[2][(split + 1)..];
            return GitHubRepoSpec.IsValid(releaseRepo) && releaseTag.Length > 0
                ? (releaseRepo, 0, GitHubAggregateKind.Release)
                : null;
        }

        GitHubAggregateKind? kind = parts[1] switch
        {
            "pr" => GitHubAggregateKind.PullRequest,
            "issue" => GitHubAggregateKind.Issue,
            _ => null,
        };
        if (kind is null)
        {
            return null;
        }

        // For example "github:issue:owner/app#7" gives repo "owner/app" and number 7. A '#' at
        // position 0, a missing '#', or a non-integer suffix returns null.
        var hash = parts[2].LastIndexOf('#');
        if (hash <= 0
            || !int.TryParse(parts[2][(hash + 1)..], out var number))
        {
            return null;
        }

        var repo = parts[2][..hash];
        return GitHubRepoSpec.IsValid(repo) ? (repo, number, kind.Value) : null;
    }

    private enum GitHubAggregateKind
    {
        Issue,
        PullRequest,
        Repository,
        Release,
    }
}
