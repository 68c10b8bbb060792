/*
 * Handles GitHub plugin commands by sending GitHub REST requests and writing the parsed reply back
 * onto the command's Response. Most handlers take an HTTP client and the authenticated login from
 * a client factory built from the command's Context, and then build a request path. They call
 * GitHubPlugin.EnsureSuccessAsync on the response before reading the body, then parse that body
 * with SafeJson.Parse. The list and search handlers split the reply into one JsonDocument per item
 * inside a GitHubCollectionResponse with a next-page token. The two state handlers pass the call
 * on to IGitHubIssueClient and set no Response.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Dispatch;
using ValraVan.Plugin.GitHub.Commands;
using ValraVan.Plugin.GitHub.Internal;
using ValraVan.Plugin.GitHub.Clients;
using ValraVan.SharedKernel;
using ValraVan.Plugin.SDK;

namespace ValraVan.Plugin.GitHub.Handlers;

public sealed class GitHubListHandler : ISendHandler<GitHubListCommand>
{
    private readonly GitHubClientFactory _clients;

    public GitHubListHandler(GitHubClientFactory clients)
    {
        _clients = clients;
    }

    public async Task HandleAsync(GitHubListCommand message, CancellationToken ct)
    {
        var (http, login) = await _clients.CreateAsync(message.Context, ct).ConfigureAwait(false);
        var ownerOrUser = message.Owner;
        // An Owner that is null, empty or whitespace falls back to the authenticated login. For
        // example, Owner "" with login "octo" gives owner "octo".
        var owner = string.IsNullOrWhiteSpace(ownerOrUser) ? login : ownerOrUser;
        // Lower-casing lets "Issues" or "PRS" match the cases below. Any other value throws
        // PluginException with code INVALID_RESOURCE before a request is sent.
        var resource = message.Resource.ToLowerInvariant();

        // The repos case tests ownerOrUser rather than owner. So a blank Owner lists the
        // authenticated user's own repositories with the affiliation filter, not
        // /users/{login}/repos. A null State becomes an empty "state=" value.
        var url = resource switch
        {
            "issues" => $"/repos/{PathSegment(owner)}/{PathSegment(message.Repo)}/issues?state={Uri.EscapeDataString(message.State ?? string.Empty)}&per_page={message.PerPage}&page={message.Page}",
            "prs" => $"/repos/{PathSegment(owner)}/{PathSegment(message.Repo)}/pulls?state={Uri.EscapeDataString(message.State ?? string.Empty)}&per_page={message.PerPage}&page={message.Page}",
            "repos" => string.IsNullOrWhiteSpace(ownerOrUser)
                ? $"/user/repos?per_page={message.PerPage}&page={message.Page}&sort=updated&affiliation=owner,collaborator,organization_member"
                : $"/users/{PathSegment(ownerOrUser)}/repos?per_page={message.PerPage}&page={message.Page}&sort=updated",
            "commits" => $"/repos/{PathSegment(owner)}/{PathSegment(message.Repo)}/commits?per_page={message.PerPage}&page={message.Page}",
            _ => throw new PluginException($"Unknown resource: {resource}", "INVALID_RESOURCE")
        };

        var resp = await http.GetAsync(url, ct).ConfigureAwait(false);
        await GitHubPlugin.EnsureSuccessAsync(resp, ct).ConfigureAwait(false);
        // Each element is re-parsed from its raw text, so every item becomes its own JsonDocument
        // rather than a view into this array.
        var arr = JsonSerializer.Deserialize<JsonElement[]>(await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false));
        var items = arr!.Select(i => SafeJson.Parse(i.GetRawText())).ToList();
        // TotalCount counts only this page. A next token is given only when the page came back
        // full: with PerPage 30 and Page 2, 30 items give "3" and 29 give null.
        message.Response = new GitHubCollectionResponse
        {
            Items = items,
            TotalCount = items.Count,
            NextPageToken = items.Count == message.PerPage ? (message.Page + 1).ToString(System.Globalization.CultureInfo.InvariantCulture) : null
        };
    }

    /// <summary>
    /// Escaping leaves "." and ".." unchanged, and they would act as relative path segments, so
    /// they are rejected outright. Any other value is escaped as one segment: "a/b" becomes
    /// "a%2Fb", and null becomes "".
    /// </summary>
    private static string PathSegment(string? value)
    {
        if (value is "." or "..")
            throw new ArgumentException($"Invalid path segment: {value}", nameof(value));
        return Uri.EscapeDataString(value ?? string.Empty);
    }
}

public sealed class GitHubPrCreateHandler : ISendHandler<GitHubPrCreateCommand>
{
    private readonly GitHubClientFactory _clients;

    public GitHubPrCreateHandler(GitHubClientFactory clients)
    {
        _clients = clients;
    }

    public async Task HandleAsync(GitHubPrCreateCommand message, CancellationToken ct)
    {
        var (http, login) = await _clients.CreateAsync(message.Context, ct).ConfigureAwait(false);
        // Unlike the list handler, only a null Owner falls back to login; an empty string is kept
        // as is.
        var owner = message.Owner ?? login;
        // The @ prefix escapes the C# keyword, so the JSON property is still named "base".
        var body = new { title = message.Title, head = message.Head, @base = message.Base, body = message.Body };
        var resp = await http.PostAsJsonAsync($"/repos/{PathSegment(owner)}/{PathSegment(message.Repo)}/pulls", body, ct).ConfigureAwait(false);
        await GitHubPlugin.EnsureSuccessAsync(resp, ct).ConfigureAwait(false);
        message.Response = SafeJson.Parse(await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false));
    }

    private static string PathSegment(string? value)
    {
        if (value is "." or "..")
            throw new ArgumentException($"Invalid path segment: {value}", nameof(value));
        return Uri.EscapeDataString(value ?? string.Empty);
    }
}

public sealed class GitHubPullFilesHandler : ISendHandler<GitHubPullFilesCommand>
{
    private readonly IGitHubClientFactory _clients;

    public GitHubPullFilesHandler(IGitHubClientFactory clients)
    {
        _clients = clients;
    }

    public async Task HandleAsync(GitHubPullFilesCommand message, CancellationToken ct)
    {
        // After /repos/, the path takes Repo whole, with no PathSegment escaping, so
        // GitHubRepoSpec.Validate is the only check applied to it.
        GitHubRepoSpec.Validate(message.Repo, nameof(message.Repo));
        // The number is checked before any client is created, so a zero or negative PR number
        // leads to no network call.
        if (message.Number <= 0)
            throw new ArgumentOutOfRangeException(nameof(message), "PR number must be positive.");
        var (http, _) = await _clients.CreateAsync(message.Context, ct).ConfigureAwait(false);
        // Only the first page, of up to 100 files, is requested; no further pages are followed.
        var resp = await http
            .GetAsync($"/repos/{message.Repo}/pulls/{message.Number}/files?per_page=100", ct)
            .ConfigureAwait(false);
        await GitHubPlugin.EnsureSuccessAsync(resp, ct).ConfigureAwait(false);
        message.Response = SafeJson.Parse(await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false));
    }
}

public sealed class GitHubReleaseCreateHandler : ISendHandler<GitHubReleaseCreateCommand>
{
    private readonly IGitHubClientFactory _clients;

    public GitHubReleaseCreateHandler(IGitHubClientFactory clients)
    {
        _clients = clients;
    }

    public async Task HandleAsync(GitHubReleaseCreateCommand message, CancellationToken ct)
    {
        GitHubRepoSpec.Validate(message.Repo, nameof(message.Repo));
        var (http, _) = await _clients.CreateAsync(message.Context, ct).ConfigureAwait(false);

        var body = new Dictionary<string, object?>
        {
            ["tag_name"] = message.TagName,
            ["name"] = string.IsNullOrWhiteSpace(message.Name) ? message.TagName : message.Name,
            ["body"] = message.Body,
            ["prerelease"] = message.Prerelease
        };
        // The target_commitish key is left out entirely when blank rather than sent as null or
        // empty.
        if (!string.IsNullOrWhiteSpace(message.TargetCommitish))
            body["target_commitish"] = message.TargetCommitish;

        var resp = await http
            .PostAsJsonAsync("/repos/" + message.Repo + "/releases", body, ct)
            .ConfigureAwait(false);
        await GitHubPlugin.EnsureSuccessAsync(resp, ct).ConfigureAwait(false);
        message.Response = SafeJson.Parse(await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false));
    }
}

public sealed class GitHubRepoContentsHandler : ISendHandler<GitHubRepoContentsCommand>
{
    private readonly IGitHubClientFactory _clients;

    public GitHubRepoContentsHandler(IGitHubClientFactory clients)
    {
        _clients = clients;
    }

    public async Task HandleAsync(GitHubRepoContentsCommand message, CancellationToken ct)
    {
        GitHubRepoSpec.Validate(message.Repo, nameof(message.Repo));
        // Path must be non-blank. The check runs before the client is created.
        ArgumentException.ThrowIfNullOrWhiteSpace(message.Path);

        var (http, _) = await _clients.CreateAsync(message.Context, ct).ConfigureAwait(false);

        // Each segment is escaped on its own, so the '/' separators survive while other characters
        // do not: "/docs/my file.md" becomes "docs/my%20file.md". The dot-segment throw inside
        // Select runs when string.Join enumerates, which is still before the request. Empty
        // segments from "a//b" are kept.
        var encodedPath = string.Join('/', message.Path
            .TrimStart('/')
            .Split('/', StringSplitOptions.None)
            .Select(s => s is "." or ".."
                ? throw new ArgumentException($"Invalid path segment: {s}", nameof(message))
                : Uri.EscapeDataString(s)));

        var url = "/repos/" + message.Repo + "/contents/" + encodedPath;
        // Ref is escaped and appended as the only query parameter, and only when it is non-blank.
        if (!string.IsNullOrWhiteSpace(message.Ref))
            url += "?ref=" + Uri.EscapeDataString(message.Ref);

        var resp = await http.GetAsync(url, ct).ConfigureAwait(false);
        await GitHubPlugin.EnsureSuccessAsync(resp, ct).ConfigureAwait(false);
        message.Response = SafeJson.Parse(await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false));
    }
}

public sealed class GitHubSearchHandler : ISendHandler<GitHubSearchCommand>
{
    private readonly GitHubClientFactory _clients;

    /// <summary>
    /// The comparison ignores case, but the URL uses Type exactly as given, so "Issues" passes and
    /// is sent as "Issues".
    /// </summary>
    private static readonly HashSet<string> s_validTypes = new(StringComparer.OrdinalIgnoreCase)
        { "issues", "repositories", "code", "commits", "topics", "users" };

    public GitHubSearchHandler(GitHubClientFactory clients)
    {
        _clients = clients;
    }

    public async Task HandleAsync(GitHubSearchCommand message, CancellationToken ct)
    {
        if (!s_validTypes.Contains(message.Type))
            throw new PluginException(
                $"Invalid search type: {message.Type}. Valid: {string.Join(", ", s_validTypes)}",
                "INVALID_TYPE");

        var (http, _) = await _clients.CreateAsync(message.Context, ct).ConfigureAwait(false);
        // The whole query is escaped as one value, so spaces and qualifier colons are
        // percent-encoded.
        var url =
            $"/search/{message.Type}?q={Uri.EscapeDataString(message.Query)}&per_page={message.PerPage}&page={message.Page}";

        var resp = await http.GetAsync(url, ct).ConfigureAwait(false);
        await GitHubPlugin.EnsureSuccessAsync(resp, ct).ConfigureAwait(false);

        // GitHub search API returns {total_count, incomplete_results, items:[...]}.
        // We unwrap items so callers get a uniform array regardless of resource type.
        var doc = SafeJson.Parse(await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false));
        List<JsonDocument> items;
        int totalCount;

        // When an "items" array is present, each element is re-parsed into its own JsonDocument.
        if (doc.RootElement.TryGetProperty("items", out var itemsEl))
        {
            items = itemsEl.EnumerateArray()
                .Select(i => SafeJson.Parse(i.GetRawText()))
                .ToList();
        }
        else
        {
            // Non-search-wrapper response; treat as a flat array of one element.
            items = [doc];
        }

        // Unlike the list handler, TotalCount here is the server's total_count when present. It
        // falls back to this page's item count only when that property is absent.
        totalCount = doc.RootElement.TryGetProperty("total_count", out var tcEl)
            ? tcEl.GetInt32()
            : items.Count;

        // The next-page rule matches the list handler: a full page, such as 30 of PerPage 30 on
        // Page 1, yields "2".
        message.Response = new GitHubCollectionResponse
        {
            Items = items,
            TotalCount = totalCount,
            NextPageToken = items.Count == message.PerPage
                ? (message.Page + 1).ToString(System.Globalization.CultureInfo.InvariantCulture)
                : null
        };
    }
}

public sealed class GitHubSetIssueStateHandler : ISendHandler<GitHubSetIssueStateCommand>
{
    private readonly IGitHubIssueClient _client;

    public GitHubSetIssueStateHandler(IGitHubIssueClient client)
    {
        _client = client;
    }

    /// <summary>
    /// The client's task is returned directly. Repo, number, state and context go through
    /// unchanged, with no checks here and no Response set.
    /// </summary>
    public Task HandleAsync(GitHubSetIssueStateCommand message, CancellationToken ct)
    {
        return _client.SetIssueStateAsync(
            message.Repo,
            message.Number,
            message.State,
            message.Context,
            ct);
    }
}

public sealed class GitHubSetPullRequestStateHandler : ISendHandler<GitHubSetPullRequestStateCommand>
{
    private readonly IGitHubIssueClient _client;

    public GitHubSetPullRequestStateHandler(IGitHubIssueClient client)
    {
        _client = client;
    }

    /// <summary>
    /// The client's task is passed back as is, just like the issue-state handler, with no local
    /// checks.
    /// </summary>
    public Task HandleAsync(GitHubSetPullRequestStateCommand message, CancellationToken ct)
    {
        return _client.SetPullRequestStateAsync(
            message.Repo,
            message.Number,
            message.State,
            message.Context,
            ct);
    }
}

public sealed class GitHubUpsertHandler : ISendHandler<GitHubUpsertCommand>
{
    private readonly GitHubClientFactory _clients;

    public GitHubUpsertHandler(GitHubClientFactory clients)
    {
        _clients = clients;
    }

    public async Task HandleAsync(GitHubUpsertCommand message, CancellationToken ct)
    {
        var (http, login) = await _clients.CreateAsync(message.Context, ct).ConfigureAwait(false);
        // Only a null Owner falls back to login.
        var owner = message.Owner ?? login;
        HttpResponseMessage resp;

        // A positive Number means update through PATCH. Zero or a negative Number means create
        // through POST. Both branches accept only the singular names "issue" and "pr".
        if (message.Number > 0)
        {
            // Update -- PATCH /repos/{owner}/{repo}/issues/{n} or /pulls/{n}
            var resource = message.Resource.ToLowerInvariant();
            var url = resource switch
            {
                "issue" => $"/repos/{PathSegment(owner)}/{PathSegment(message.Repo)}/issues/{message.Number}",
                "pr" => $"/repos/{PathSegment(owner)}/{PathSegment(message.Repo)}/pulls/{message.Number}",
                _ => throw new PluginException($"Cannot update resource: {resource}", "INVALID_RESOURCE")
            };
            // Body is serialized as given by JsonContent.Create, with no fields added or renamed.
            resp = await http.PatchAsync(url, JsonContent.Create(message.Body), ct).ConfigureAwait(false);
        }
        else
        {
            // Create
            var resource = message.Resource.ToLowerInvariant();
            var url = resource switch
            {
                "issue" => $"/repos/{PathSegment(owner)}/{PathSegment(message.Repo)}/issues",
                "pr" => $"/repos/{PathSegment(owner)}/{PathSegment(message.Repo)}/pulls",
                _ => throw new PluginException($"Cannot create resource: {resource}", "INVALID_RESOURCE")
            };
            resp = await http.PostAsync(url, JsonContent.Create(message.Body), ct).ConfigureAwait(false);
        }

        // The success check runs after whichever branch sent the request, so updates and creates
        // fail the same way.
        await GitHubPlugin.EnsureSuccessAsync(resp, ct).ConfigureAwait(false);
        message.Response = SafeJson.Parse(await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false));
    }

    /// <summary>
    /// Same rule as the other handlers: "." and ".." throw, and everything else is escaped as a
    /// single segment.
    /// </summary>
    private static string PathSegment(string? value)
    {
        if (value is "." or "..")
            throw new ArgumentException($"Invalid path segment: {value}", nameof(value));
        return Uri.EscapeDataString(value ?? string.Empty);
    }
}
