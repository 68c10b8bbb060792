/*
 * Runs GitHub REST API calls for plugin requests. OnExecuteAsync first builds a per-user
 * HttpClient that carries the caller's token and a default owner. It then resolves an action
 * string, either from an explicit "action" parameter or from the request operation, and hands off
 * to one handler. Each handler reads its parameters, sends one GET, POST or PATCH, and passes the
 * response through EnsureSuccessAsync, which turns failure status codes into a PluginException.
 * Successful bodies are parsed with SafeJson and returned either as a single document or as a
 * paged collection with a next-page cursor.
 */
using ValraVan.Plugin.Abstractions;
using ValraVan.Plugin.SDK;
using ValraVan.SharedKernel;
using Microsoft.Extensions.Http;
using Microsoft.Extensions.Options;
using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;


namespace ValraVan.Plugin.GitHub;

/// <summary>
/// GitHub operations via REST API.
///
/// Operations:
/// - query: Search repositories, issues, code, or commits using GitHub Search API
/// - read: Get a specific repository, issue, PR, or commit
/// - list: List repositories, issues, PRs, or commits with pagination
/// - create: Create an issue or pull request
/// - update: Update an existing issue or PR
///
/// Authentication: Personal Access Token (PAT) stored in user's secure vault.
/// </summary>
public sealed class GitHubPlugin : PluginBase
{
    /// <summary>
    /// Supplies named HttpClient instances; GetConfiguredClient and HealthCheckAsync each take a
    /// fresh client from it and set its base address and headers themselves.
    /// </summary>
    private readonly IHttpClientFactory _httpClientFactory;
    /// <summary>
    /// Snapshot of options taken at construction; per-request configuration can override ApiBaseUrl
    /// and DefaultOwner, while DefaultPerPage and Timeout come only from here.
    /// </summary>
    private readonly GitHubPluginOptions _options;

    public GitHubPlugin(IHttpClientFactory httpClientFactory, IOptions<GitHubPluginOptions> options)
        : base("github", "GitHub issues, pull requests, repositories and code search", "2.0.0")
    {
        _httpClientFactory = httpClientFactory;
        _options = options.Value;
    }

    /// <summary>
    /// Membership is tested case-insensitively, so "Issues" passes, but the type goes into the URL
    /// exactly as the caller wrote it.
    /// </summary>
    private static readonly HashSet<string> s_validSearchTypes = new(StringComparer.OrdinalIgnoreCase)
        { "issues", "repositories", "code", "commits", "topics", "users" };

    public override IReadOnlyList<PluginOperation> SupportedOperations => [
        PluginOperation.Query,        // Search
        PluginOperation.Read,         // Get specific
        PluginOperation.List,         // List with pagination
        PluginOperation.Create,       // Create new
        PluginOperation.Update        // Update existing
    ];

    public override Scope DefaultScope => Scope.User;

    public override async Task<bool> HealthCheckAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            // Uses a separate named client with no Authorization header, so the probe needs no
            // user's token; any exception, including cancellation or a malformed ApiBaseUrl, is
            // caught and reported as false.
            var client = _httpClientFactory.CreateClient("github-health");
            client.BaseAddress = new Uri(_options.ApiBaseUrl);
            client.DefaultRequestHeaders.UserAgent.Add(new System.Net.Http.Headers.ProductInfoHeaderValue("ValraVan", "2.0"));

            // /rate_limit is unauthenticated and cheap; useful as a liveness probe.
            var response = await client.GetAsync("/rate_limit", cancellationToken);
            return response.IsSuccessStatusCode;
        }
        catch
        {
            return false;
        }
    }

    protected override async Task<PluginResult> OnExecuteAsync(PluginRequest request, CancellationToken ct)
    {
        // The client is built before the action is examined, so a request without valid
        // credentials fails with CREDENTIALS_NOT_CONFIGURED even when its action is unknown.
        var (client, owner) = GetConfiguredClient(request);

        // Several action names share a handler; for example "pr_read" and "repo_read" both reach
        // GetByIdAsync, which picks the endpoint from the "resource" parameter, not from the
        // action name.
        var action = ResolveAction(request);
        return action switch
        {
            // High-level operation aliases
            "query" => await SearchAsync(client, owner, request, ct),
            "code_search" => await SearchAsync(client, owner, request, ct),
            "issue_query" => await SearchAsync(client, owner, request, ct),
            "read" => await GetByIdAsync(client, owner, request, ct),
            "repo_read" => await GetByIdAsync(client, owner, request, ct),
            "issue_read" => await GetByIdAsync(client, owner, request, ct),
            "pr_read" => await GetByIdAsync(client, owner, request, ct),
            "list" => await ListAsync(client, owner, request, ct),
            "repo_list" => await ListAsync(client, owner, request, ct),
            "issue_list" => await ListAsync(client, owner, request, ct),
            "pr_list" => await ListAsync(client, owner, request, ct),
            "commit_list" => await ListAsync(client, owner, request, ct),
            "create" => await UpsertAsync(client, owner, request, ct),
            "update" => await UpsertAsync(client, owner, request, ct),
            "issue_create" => await IssueCreateAsync(client, owner, request, ct),
            "pr_create" => await PrCreateAsync(client, owner, request, ct),
            "issue_comment" => await PostCommentAsync(client, owner, request, ct),
            "pr_comment" => await PostCommentAsync(client, owner, request, ct),
            _ => throw new PluginException($"Unknown action: {action}. Valid: query, read, list, create, update, issue_create, issue_comment, pr_create, pr_comment, code_search, repo_list, repo_read, issue_query, issue_read, issue_list, pr_list, pr_read, commit_list", "UNKNOWN_ACTION")
        };
    }

    private static string ResolveAction(PluginRequest request)
    {
        // An explicit "action" parameter takes precedence over the operation and is lowercased
        // before matching, so "PR_Create" selects PrCreateAsync.
        var action = Get<string>(request, "action", null);
        if (!string.IsNullOrEmpty(action))
            return action.ToLowerInvariant();

        // Without an action, Create with a positive "number" becomes an update, so Create with
        // number 12 patches issue or PR 12; any other operation yields "default", which
        // OnExecuteAsync rejects as UNKNOWN_ACTION.
        return request.Operation switch
        {
            PluginOperation.Query => "query",
            PluginOperation.Read => "read",
            PluginOperation.List => "list",
            PluginOperation.Create => Get<int>(request, "number", 0) > 0 ? "update" : "create",
            PluginOperation.Update => "update",
            _ => "default"
        };
    }

    private async Task<PluginResult> SearchAsync(HttpClient client, string owner, PluginRequest request, CancellationToken ct)
    {
        // The query text is URL-escaped as a whole; perPage and page go into the URL unchecked and
        // default to DefaultPerPage and 1.
        var query = Require<string>(request, "q");
        var type = Get<string>(request, "type", "issues");
        var perPage = Get<int>(request, "perPage", _options.DefaultPerPage);
        var page = Get<int>(request, "page", 1);

        if (!s_validSearchTypes.Contains(type))
            throw new PluginException($"Invalid search type: {type}. Valid: {string.Join(", ", s_validSearchTypes)}", "INVALID_TYPE");

        var url = $"/search/{type}?q={Uri.EscapeDataString(query)}&per_page={perPage}&page={page}";
        var resp = await client.GetAsync(url, ct);
        await EnsureSuccessAsync(resp, ct);

        var doc = SafeJson.Parse(await resp.Content.ReadAsStringAsync(ct));
        var root = doc.RootElement;

        // Search responses wrap results in "items"; anything else is returned as a single document.
        var items = root.TryGetProperty("items", out var itemsElement)
            ? itemsElement.EnumerateArray().Select(item => SafeJson.Parse(item.GetRawText())).ToList()
            : new List<JsonDocument>(1) { doc };

        // total_count from the API wins; without it, the number of items returned is used.
        var total = root.TryGetProperty("total_count", out var totalElement) ? totalElement.GetInt32() : items.Count;

        // Passes page - 1, so page 1 becomes 0. The cursor is the next page number only when the
        // page came back full: with perPage 30 and page 2, 30 items give "3", while 12 items give
        // null.
        return Collection(items, total, page - 1, perPage,
            items.Count == perPage ? (page + 1).ToString(CultureInfo.InvariantCulture) : null);
    }

    private async Task<PluginResult> GetByIdAsync(HttpClient client, string owner, PluginRequest request, CancellationToken ct)
    {
        var resource = Require<string>(request, "resource");
        // Owner falls back to the default owner from GetConfiguredClient. Like repo, it is escaped
        // so that a value such as "a/b" stays one segment ("a%2Fb").
        var repoOwner = PathSegment(Get<string>(request, "owner", owner));
        var repo = PathSegment(Require<string>(request, "repo"));

        var kind = resource.ToLowerInvariant();
        // Require for number or sha runs only inside the matching arm, so number is mandatory just
        // for issue and pr, and sha just for commit.
        var url = kind switch
        {
            "issue" => $"/repos/{repoOwner}/{repo}/issues/{Require<int>(request, "number")}",
            "pr" => $"/repos/{repoOwner}/{repo}/pulls/{Require<int>(request, "number")}",
            "repo" => $"/repos/{repoOwner}/{repo}",
            "commit" => $"/repos/{repoOwner}/{repo}/commits/{PathSegment(Require<string>(request, "sha"))}",
            _ => throw new PluginException($"Unknown resource: {kind}", "INVALID_RESOURCE")
        };

        var resp = await client.GetAsync(url, ct);
        await EnsureSuccessAsync(resp, ct);
        var json = await resp.Content.ReadAsStringAsync(ct);
        return Ok(SafeJson.Parse(json));
    }

    private async Task<PluginResult> ListAsync(HttpClient client, string owner, PluginRequest request, CancellationToken ct)
    {
        var resource = Require<string>(request, "resource");
        var repoOwner = PathSegment(Get<string>(request, "owner", owner));
        // repo is optional here because the "repos" listing addresses only the owner; for the
        // other resources, an absent repo becomes an empty segment.
        var repo = PathSegment(Get<string>(request, "repo", null));
        var perPage = Get<int>(request, "perPage", _options.DefaultPerPage);
        var page = Get<int>(request, "page", 1);
        // state is inserted unescaped, is used only by issues and prs, and defaults to "open".
        var state = Get<string>(request, "state", "open");

        var kind = resource.ToLowerInvariant();
        var url = kind switch
        {
            "issues" => $"/repos/{repoOwner}/{repo}/issues?state={state}&per_page={perPage}&page={page}",
            "prs" => $"/repos/{repoOwner}/{repo}/pulls?state={state}&per_page={perPage}&page={page}",
            "repos" => $"/users/{repoOwner}/repos?per_page={perPage}&page={page}&sort=updated",
            "commits" => $"/repos/{repoOwner}/{repo}/commits?per_page={perPage}&page={page}",
            _ => throw new PluginException($"Unknown resource: {kind}", "INVALID_RESOURCE")
        };

        var resp = await client.GetAsync(url, ct);
        await EnsureSuccessAsync(resp, ct);

        // These endpoints return a bare JSON array; each element is reparsed into its own
        // document.
        var items = JsonSerializer.Deserialize<JsonElement[]>(await resp.Content.ReadAsStringAsync(ct))!
            .Select(item => SafeJson.Parse(item.GetRawText()))
            .ToList();

        // No total count is read from these responses, so items.Count is passed as the total; the
        // next-page cursor follows the same full-page rule as SearchAsync.
        return Collection(items, items.Count, page - 1, perPage,
            items.Count == perPage ? (page + 1).ToString(CultureInfo.InvariantCulture) : null);
    }

    private async Task<PluginResult> UpsertAsync(HttpClient client, string owner, PluginRequest request, CancellationToken ct)
    {
        var resource = Require<string>(request, "resource");
        var repoOwner = PathSegment(Get<string>(request, "owner", owner));
        var repo = PathSegment(Require<string>(request, "repo"));
        var body = Require<JsonElement>(request, "body");
        // A positive number selects PATCH on an existing issue or PR; zero, negative or absent
        // selects POST to create one.
        var number = Get<int>(request, "number", 0);

        HttpResponseMessage resp;
        if (number > 0)
        {
            var kind = resource.ToLowerInvariant();
            var url = kind switch
            {
                "issue" => $"/repos/{repoOwner}/{repo}/issues/{number}",
                "pr" => $"/repos/{repoOwner}/{repo}/pulls/{number}",
                _ => throw new PluginException($"Cannot update resource: {kind}", "INVALID_RESOURCE")
            };
            // body is forwarded unchanged as the JSON payload, so its fields reach GitHub exactly
            // as the caller supplied them.
            resp = await client.PatchAsync(url, JsonContent.Create(body), ct);
        }
        else
        {
            var kind = resource.ToLowerInvariant();
            var url = kind switch
            {
                "issue" => $"/repos/{repoOwner}/{repo}/issues",
                "pr" => $"/repos/{repoOwner}/{repo}/pulls",
                _ => throw new PluginException($"Cannot create resource: {kind}", "INVALID_RESOURCE")
            };
            resp = await client.PostAsync(url, JsonContent.Create(body), ct);
        }

        await EnsureSuccessAsync(resp, ct);
        var json = await resp.Content.ReadAsStringAsync(ct);
        return Ok(SafeJson.Parse(json));
    }

    private async Task<PluginResult> PostCommentAsync(HttpClient client, string owner, PluginRequest request, CancellationToken ct)
    {
        var repoOwner = PathSegment(Get<string>(request, "owner", owner));
        var repo = PathSegment(Require<string>(request, "repo"));
        // body here is a plain string wrapped as {"body": ...}, unlike UpsertAsync, which takes a
        // JSON element.
        var number = Require<int>(request, "number");
        var body = Require<string>(request, "body");

        // PR comments share the issue comments endpoint.
        var resp = await client.PostAsJsonAsync($"/repos/{repoOwner}/{repo}/issues/{number}/comments", new { body }, ct);
        await EnsureSuccessAsync(resp, ct);
        var json = await resp.Content.ReadAsStringAsync(ct);
        return Ok(SafeJson.Parse(json));
    }

    private async Task<PluginResult> PrCreateAsync(HttpClient client, string owner, PluginRequest request, CancellationToken ct)
    {
        var repoOwner = PathSegment(Get<string>(request, "owner", owner));
        var repo = PathSegment(Require<string>(request, "repo"));
        var title = Require<string>(request, "title");
        var head = Require<string>(request, "head");
        var baseBranch = Require<string>(request, "base");
        var body = Get<string>(request, "body", "");

        // @base is needed because base is a C# keyword; the serialized property name is "base".
        // body defaults to "", so the payload always carries it.
        var resp = await client.PostAsJsonAsync($"/repos/{repoOwner}/{repo}/pulls", new { title, head, @base = baseBranch, body }, ct);
        await EnsureSuccessAsync(resp, ct);
        var json = await resp.Content.ReadAsStringAsync(ct);
        return Ok(SafeJson.Parse(json));
    }

    private async Task<PluginResult> IssueCreateAsync(HttpClient client, string owner, PluginRequest request, CancellationToken ct)
    {
        var repoOwner = PathSegment(Get<string>(request, "owner", owner));
        var repo = PathSegment(Require<string>(request, "repo"));
        var title = Require<string>(request, "title");
        var body = Get<string>(request, "body", "");
        var labels = Get<string[]>(request, "labels", null);

        var payload = new Dictionary<string, object>
        {
            ["title"] = title,
            ["body"] = body
        };
        // The labels key is left out of the payload when labels are absent or empty, rather than
        // being sent as an empty array.
        if (labels != null && labels.Length > 0)
            payload["labels"] = labels;

        var resp = await client.PostAsJsonAsync($"/repos/{repoOwner}/{repo}/issues", payload, ct);
        await EnsureSuccessAsync(resp, ct);
        var json = await resp.Content.ReadAsStringAsync(ct);
        return Ok(SafeJson.Parse(json));
    }

    private static string PathSegment(string? value)
    {
        // Uri.EscapeDataString leaves "." and ".." unchanged, and such segments would move the
        // request to another path when the URL is resolved, so they are rejected; null becomes an
        // empty string.
        if (value is "." or "..")
            throw new PluginException($"Invalid path segment: {value}", "INVALID_RESOURCE");
        return Uri.EscapeDataString(value ?? string.Empty);
    }

    private (HttpClient Client, string Owner) GetConfiguredClient(PluginRequest request)
    {
        var credentials = GetCredentials<GitHubCredentials>(request);
        // Missing or invalid credentials stop the request before any HTTP call is made.
        if (credentials == null || !credentials.IsValid())
            throw new PluginException("No GitHub PAT configured. Save it under Settings → 'Just me'.", "CREDENTIALS_NOT_CONFIGURED");

        // Per-request configuration keys override the options; the default owner falls back to ""
        // when neither source sets one.
        var defaultOwner = GetConfig<string>(request, "Plugins:GitHub:DefaultOwner", _options.DefaultOwner ?? "");
        var apiBaseUrl = GetConfig<string>(request, "Plugins:GitHub:ApiBaseUrl", _options.ApiBaseUrl);

        // The client name includes the user id, giving each user a distinct named client; the
        // bearer token, GitHub JSON media type, API version header and timeout are set on every
        // new instance.
        var client = _httpClientFactory.CreateClient("github-" + request.Context.UserId);
        client.BaseAddress = new Uri(apiBaseUrl);
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", credentials.PersonalAccessToken);
        client.DefaultRequestHeaders.UserAgent.Add(new ProductInfoHeaderValue("ValraVan", "2.0"));
        client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/vnd.github+json"));
        client.DefaultRequestHeaders.Add("X-GitHub-Api-Version", "2022-11-28");
        client.Timeout = _options.Timeout;

        return (client, defaultOwner);
    }

    internal static async Task EnsureSuccessAsync(HttpResponseMessage resp, CancellationToken ct)
    {
        if (resp.IsSuccessStatusCode)
            return;

        // The body is read before throwing so GitHub's error text can be included; for example, a
        // 404 with {"message":"Not Found"} becomes "GitHub API 404: Not Found".
        var content = await resp.Content.ReadAsStringAsync(ct);
        var message = $"GitHub API {(int)resp.StatusCode}";
        try
        {
            using var doc = JsonDocument.Parse(content);
            if (doc.RootElement.TryGetProperty("message", out var apiMessage))
                message = message + ": " + apiMessage.GetString();
        }
        catch
        {
            // Non-JSON error body; keep the status-only message.
        }

        throw new PluginException(message, "GITHUB_API_ERROR");
    }
}
