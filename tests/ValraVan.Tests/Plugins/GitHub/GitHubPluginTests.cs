/*
 * Drives GitHubPlugin.ExecuteAsync end to end over RecordingHandler. It covers how parameters pick
 * an endpoint and method, how the owner defaults, how credentials become headers, how search
 * results are paged, and how failures come back as coded results instead of exceptions.
 */
using System.Net;
using System.Text.Json;
using Microsoft.Extensions.Options;
using ValraVan.Plugin.Abstractions;
using ValraVan.Plugin.GitHub;

namespace ValraVan.Tests.Plugins.GitHub;

public class GitHubPluginTests
{
    private readonly RecordingHandler _http = new();

    /// <summary>
    /// Creates a new plugin per call on a loopback base URL, with default owner acme, which fills
    /// in when a repo is given without an owner.
    /// </summary>
    private GitHubPlugin Plugin() => new(new FakeHttpClientFactory(_http),
        Options.Create(new GitHubPluginOptions { ApiBaseUrl = "http://127.0.0.1:9", DefaultOwner = "acme" }));

    /// <summary>
    /// Credentials default to a JSON object holding a personal access token, and passing null
    /// leaves ResolvedCredentials null. Operation defaults to Create.
    /// </summary>
    private static PluginRequest Request(string parameters, string? credentials = """{"personalAccessToken":"ghp_secret"}""",
        PluginOperation operation = PluginOperation.Create) => new()
    {
        Operation = operation,
        Parameters = JsonDocument.Parse(parameters),
        ResolvedCredentials = credentials is null ? null : JsonDocument.Parse(credentials),
        Context = new ScopeContext { UserId = "u1", TenantId = "t1" },
    };

    [Fact]
    public async Task IssueCreate_posts_to_the_default_owners_repo_with_the_users_token()
    {
        _http.Reply(HttpStatusCode.Created, """{"number":7,"title":"Crash"}""");

        // Only repo web is given, so the owner comes from the options.
        var result = await Plugin().ExecuteAsync(Request("""{"action":"issue_create","repo":"web","title":"Crash","labels":["bug"]}"""));

        Assert.True(result.Success, result.Error);
        Assert.Equal(7, result.Item!.RootElement.GetProperty("number").GetInt32());
        var (request, body) = Assert.Single(_http.Requests);
        Assert.Equal(HttpMethod.Post, request.Method);
        Assert.Equal("http://127.0.0.1:9/repos/acme/web/issues", request.RequestUri!.ToString());
        // The token from the credentials goes out as a Bearer authorization header, sent together
        // with the API version header.
        Assert.Equal("Bearer ghp_secret", request.Headers.Authorization!.ToString());
        Assert.Equal("2022-11-28", request.Headers.GetValues("X-GitHub-Api-Version").Single());
        // Exact string match, so property order matters; a body that was not supplied is sent as
        // an empty string.
        Assert.Equal("""{"title":"Crash","body":"","labels":["bug"]}""", body);
    }

    [Fact]
    public async Task Update_without_an_action_patches_the_numbered_issue()
    {
        _http.Reply(HttpStatusCode.OK, """{"number":7,"state":"closed"}""");

        // With no action, the Update operation on resource issue picks PATCH on the numbered
        // issue, and the body object is sent unchanged as the request body.
        var result = await Plugin().ExecuteAsync(Request("""{"resource":"issue","repo":"web","number":7,"body":{"state":"closed"}}""",
            operation: PluginOperation.Update));

        Assert.True(result.Success, result.Error);
        var (request, body) = Assert.Single(_http.Requests);
        Assert.Equal(HttpMethod.Patch, request.Method);
        Assert.Equal("/repos/acme/web/issues/7", request.RequestUri!.AbsolutePath);
        Assert.Equal("""{"state":"closed"}""", body);
    }

    [Fact]
    public async Task Search_unwraps_items_keeps_the_servers_total_and_offers_the_next_page_on_a_full_page()
    {
        _http.Reply(HttpStatusCode.OK, """{"total_count":57,"items":[{"id":1},{"id":2}]}""");

        var result = await Plugin().ExecuteAsync(Request("""{"action":"query","q":"is:open bug","perPage":2}"""));

        Assert.True(result.Success, result.Error);
        // q is escaped (colon to %3A, space to %20), and a page that was not supplied defaults to
        // 1.
        Assert.Equal("/search/issues?q=is%3Aopen%20bug&per_page=2&page=1", _http.Requests[0].Request.RequestUri!.PathAndQuery);
        // Items are unwrapped from the search envelope into separate documents.
        Assert.Equal([1, 2], result.Items!.Select(d => d.RootElement.GetProperty("id").GetInt32()));
        Assert.Equal(57, result.TotalCount);
        // Two items came back with perPage 2, a full page, so the next page token is 2. The total
        // is total_count as given, not a count of the items.
        Assert.Equal("2", result.NextPageToken);
    }

    [Theory]
    [InlineData("""{"action":"issue_read","resource":"issue","repo":"web","number":1}""", null, "CREDENTIALS_NOT_CONFIGURED", 0)]
    [InlineData("""{"action":"query","q":"x","type":"wikis"}""", """{"personalAccessToken":"t"}""", "INVALID_TYPE", 0)]
    [InlineData("""{"action":"nope"}""", """{"personalAccessToken":"t"}""", "UNKNOWN_ACTION", 0)]
    [InlineData("""{"action":"issue_read","resource":"issue","repo":"web","number":1}""", """{"personalAccessToken":"t"}""", "GITHUB_API_ERROR", 1)]
    public async Task Failures_come_back_as_coded_results(string parameters, string? credentials, string code, int requests)
    {
        // A 404 is queued in every case, but only the last case sends a request; the other three
        // fail before sending.
        _http.Reply(HttpStatusCode.NotFound, """{"message":"Not Found"}""");

        var result = await Plugin().ExecuteAsync(Request(parameters, credentials));

        Assert.False(result.Success);
        Assert.Equal(code, result.ErrorCode);
        Assert.Equal(requests, _http.Requests.Count);
        // The error text joins the status code with the reply's message field.
        if (requests > 0) Assert.Equal("GitHub API 404: Not Found", result.Error);
    }
}
