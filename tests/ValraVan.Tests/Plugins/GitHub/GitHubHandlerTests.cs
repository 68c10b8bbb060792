/*
 * Runs single GitHub handlers and the aggregate fetcher against RecordingHandler, then checks the
 * requests sent and the results produced. Each test queues its replies in the order the requests
 * are made, and any extra request gets a 404. The handler tests check request shape and refusal of
 * bad input. The fetcher tests check how several endpoints combine into one snapshot and how a
 * missing item and a rate limit are reported.
 */
using System.Net;
using System.Text.Json;
using Microsoft.Extensions.Logging.Abstractions;
using ValraVan.Plugin.Abstractions;
using ValraVan.Plugin.Abstractions.Inbox;
using ValraVan.Plugin.GitHub.Commands;
using ValraVan.Plugin.GitHub.Handlers;
using ValraVan.Plugin.GitHub.Inbox;

namespace ValraVan.Tests.Plugins.GitHub;

public class GitHubHandlerTests
{
    /// <summary>
    /// Context shared by all commands; the fake client factory does not read it.
    /// </summary>
    private static readonly ScopeContext Scope = new() { UserId = "u1", TenantId = "t1" };
    /// <summary>
    /// Fresh for each test, because xUnit creates a new instance of the class per test.
    /// </summary>
    private readonly RecordingHandler _http = new();

    [Fact]
    public async Task Escalation_issue_carries_the_thread_marker_and_assignee()
    {
        _http.Reply(HttpStatusCode.Created, """{"number":9}""");
        // Title is empty, so the handler falls back to a fixed escalation title.
        var command = new GitHubEscalationCreateCommand
        {
            Repo = "acme/web", Title = "", Body = "Agent gave up", ThreadToken = "T-42", AssigneeLogin = "bob", Context = Scope,
        };

        await new GitHubEscalationCreateHandler(new FakeGitHubClientFactory(_http)).HandleAsync(command, default);

        var (request, body) = Assert.Single(_http.Requests);
        Assert.Equal("/repos/acme/web/issues", request.RequestUri!.AbsolutePath);
        using var sent = JsonDocument.Parse(body!);
        Assert.Equal("Escalation from ValraVan", sent.RootElement.GetProperty("title").GetString());
        // The body gains a footer that carries the thread token inside a gf-thread marker.
        Assert.Equal("Agent gave up\n\nCreated via ValraVan escalation. [gf-thread:T-42]", sent.RootElement.GetProperty("body").GetString());
        Assert.Equal("bob", sent.RootElement.GetProperty("assignees")[0].GetString());
        // The parsed reply is stored on the command's Response.
        Assert.Equal(9, command.Response!.RootElement.GetProperty("number").GetInt32());
    }

    [Fact]
    public async Task Repo_contents_escapes_each_path_segment_and_passes_the_ref()
    {
        _http.Reply(HttpStatusCode.OK, """{"type":"file"}""");
        var command = new GitHubRepoContentsCommand { Repo = "acme/web", Path = "/docs/a b.md", Ref = "release/1", Context = Scope };

        await new GitHubRepoContentsHandler(new FakeGitHubClientFactory(_http)).HandleAsync(command, default);

        // The leading slash is dropped and each path segment escaped, a space becoming %20. The
        // ref is escaped as a whole, so its slash becomes %2F.
        Assert.Equal("/repos/acme/web/contents/docs/a%20b.md?ref=release%2F1", _http.Requests[0].Request.RequestUri!.PathAndQuery);
    }

    [Theory]
    [InlineData("acme/../etc")]
    [InlineData("acme")]
    [InlineData("acme/web/extra")]
    public async Task A_bad_owner_repo_is_refused_before_any_request(string repo)
    {
        // A traversal segment, a missing repo part and an extra segment are each rejected with
        // ArgumentException, and no request is made.
        var command = new GitHubGitTreeCommand { Repo = repo, Ref = "main", Context = Scope };

        await Assert.ThrowsAsync<ArgumentException>(() => new GitHubGitTreeHandler(new FakeGitHubClientFactory(_http)).HandleAsync(command, default));
        Assert.Empty(_http.Requests);
    }

    [Fact]
    public async Task Repository_fetch_adds_open_work_and_skips_pull_requests_in_the_issue_list()
    {
        // Replies in request order: repository, open pull requests, then issues. The issue list
        // includes number 4, flagged with pull_request.
        _http.Reply(HttpStatusCode.OK, """{"full_name":"acme/web","description":"Site","html_url":"https://gh/acme/web","pushed_at":"2025-01-02T03:04:05Z"}""")
            .Reply(HttpStatusCode.OK, """[{"number":4,"title":"Add login","user":{"login":"ann"}}]""")
            .Reply(HttpStatusCode.OK, """[{"number":4,"pull_request":{}},{"number":5,"title":"Crash"}]""");

        // The key github:repo:owner/repo selects the repository snapshot.
        var snapshot = await new GitHubAggregateFetcher(new FakeGitHubClientFactory(_http), NullLogger<GitHubAggregateFetcher>.Instance)
            .FetchAsync("github:repo:acme/web", Scope, default);

        Assert.Equal(["/repos/acme/web", "/repos/acme/web/pulls", "/repos/acme/web/issues"], _http.Requests.Select(r => r.Request.RequestUri!.AbsolutePath));
        var content = snapshot!.ContentJson.RootElement;
        Assert.Equal("acme/web", snapshot.Title);
        // One pull request is counted, with its author taken from user.login.
        Assert.Equal(1, content.GetProperty("openPullRequestCount").GetInt32());
        Assert.Equal("ann", content.GetProperty("openPullRequests")[0].GetProperty("author").GetString());
        // The issue list skips the pull-request entry, so its first element is number 5.
        Assert.Equal(5, content.GetProperty("openIssuesList")[0].GetProperty("number").GetInt32());
        // The pulls URL is html_url with /pulls appended.
        Assert.Equal("https://gh/acme/web/pulls", content.GetProperty("openPullRequestsUrl").GetString());
        // pushed_at becomes RemoteUpdatedAt as a UTC DateTime.
        Assert.Equal(new DateTime(2025, 1, 2, 3, 4, 5, DateTimeKind.Utc), snapshot.RemoteUpdatedAt);
    }

    [Fact]
    public async Task Fetch_reports_a_gone_item_as_null_and_a_rate_limit_with_its_reset_time()
    {
        var fetcher = new GitHubAggregateFetcher(new FakeGitHubClientFactory(_http), NullLogger<GitHubAggregateFetcher>.Instance);
        // The first reply answers the pull-request fetch. The second answers the issue fetch with
        // a 403 whose headers show no requests remaining.
        _http.Reply(HttpStatusCode.NotFound, "{}")
            .Reply(HttpStatusCode.Forbidden, "{}", r =>
            {
                r.Headers.Add("X-RateLimit-Remaining", "0");
                r.Headers.Add("X-RateLimit-Reset", "1900000000");
            });

        // A 404 means the item is gone and is reported as null.
        Assert.Null(await fetcher.FetchAsync("github:pr:acme/web#3", Scope, default));
        // A 403 with nothing remaining becomes RemoteFetchUnavailableException, with RetryAfter
        // read from the reset header as Unix seconds.
        var ex = await Assert.ThrowsAsync<RemoteFetchUnavailableException>(() => fetcher.FetchAsync("github:issue:acme/web#3", Scope, default));
        Assert.Equal(DateTimeOffset.FromUnixTimeSeconds(1900000000), ex.RetryAfter);
        // An unrecognised kind in the key returns null without a request, so only two requests are
        // recorded.
        Assert.Null(await fetcher.FetchAsync("github:wiki:acme/web", Scope, default));
        Assert.Equal(2, _http.Requests.Count);
    }
}
