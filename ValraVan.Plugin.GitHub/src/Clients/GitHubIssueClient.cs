/*
 * Sends issue and pull request changes to the GitHub REST API. Each call checks the "owner/name"
 * repo string, then asks the factory for an HttpClient bound to the caller's scope. It then sends
 * one request to a path built from repo and number. No state is kept between calls apart from the
 * injected factory and logger, so calls can come in any order. A non-success status surfaces as an
 * exception from EnsureSuccessStatusCode, and there is no retry.
 */
using System.Net.Http.Json;
using ValraVan.Plugin.GitHub.Handlers;
using ValraVan.Plugin.GitHub.Internal;
using ValraVan.Plugin.Abstractions;

namespace ValraVan.Plugin.GitHub.Clients;

public interface IGitHubIssueClient
{
	Task AddCommentAsync(string repo, int number, string text, ScopeContext scope, CancellationToken ct);
	Task SetIssueStateAsync(string repo, int number, string state, ScopeContext scope, CancellationToken ct);
	Task SetPullRequestStateAsync(string repo, int number, string state, ScopeContext scope, CancellationToken ct);
	Task AddLabelsAsync(string repo, int number, IReadOnlyList<string> labels, ScopeContext scope, CancellationToken ct);
}

public sealed class GitHubIssueClient : IGitHubIssueClient
{
	private readonly IGitHubClientFactory _clients;
	private readonly Microsoft.Extensions.Logging.ILogger<GitHubIssueClient> _logger;

	public GitHubIssueClient(IGitHubClientFactory clients, Microsoft.Extensions.Logging.ILogger<GitHubIssueClient> logger)
	{
		_clients = clients;
		_logger = logger;
	}

	public async Task AddCommentAsync(string repo, int number, string text, ScopeContext scope, CancellationToken ct)
	{
		GitHubRepoSpec.Validate(repo);
		// The default owner from the factory is not needed, since repo is "owner/name"; the
		// relative paths below rely on the returned client already having its base address set.
		var (http, _) = await _clients.CreateAsync(scope, ct);
		// The anonymous object serializes to {"body": text}. For example, text "done" on issue 7
		// of "a/b" posts {"body":"done"} to /repos/a/b/issues/7/comments.
		using var response = await http.PostAsJsonAsync($"/repos/{repo}/issues/{number}/comments", new { body = text }, ct);
		// Throws HttpRequestException on any non-2xx status. The using declaration disposes the
		// response whether this throws or not.
		response.EnsureSuccessStatusCode();
	}

	/// <summary>
	/// The state string goes out unchecked as {"state": state}, so an unaccepted value only fails
	/// at the API and surfaces through EnsureSuccessStatusCode.
	/// </summary>
	public async Task SetIssueStateAsync(string repo, int number, string state, ScopeContext scope, CancellationToken ct)
	{
		GitHubRepoSpec.Validate(repo);
		var (http, _) = await _clients.CreateAsync(scope, ct);
		using var req = new HttpRequestMessage(HttpMethod.Patch, $"/repos/{repo}/issues/{number}")
		{
			Content = JsonContent.Create(new { state })
		};
		using var response = await http.SendAsync(req, ct);
		response.EnsureSuccessStatusCode();
	}

	public async Task SetPullRequestStateAsync(string repo, int number, string state, ScopeContext scope, CancellationToken ct)
	{
		GitHubRepoSpec.Validate(repo);
		var (http, _) = await _clients.CreateAsync(scope, ct);
		// Same body shape as the issue variant, but it targets the pulls endpoint, so the number
		// must name a pull request.
		using var req = new HttpRequestMessage(HttpMethod.Patch, $"/repos/{repo}/pulls/{number}")
		{
			Content = JsonContent.Create(new { state })
		};
		using var response = await http.SendAsync(req, ct);
		response.EnsureSuccessStatusCode();
	}

	public async Task AddLabelsAsync(string repo, int number, IReadOnlyList<string> labels, ScopeContext scope, CancellationToken ct)
	{
		GitHubRepoSpec.Validate(repo);
		var (http, _) = await _clients.CreateAsync(scope, ct);
		// The labels list serializes as a JSON array under "labels". An empty list is still sent
		// as [].
		using var response = await http.PostAsJsonAsync($"/repos/{repo}/issues/{number}/labels", new { labels }, ct);
		response.EnsureSuccessStatusCode();
	}
}
