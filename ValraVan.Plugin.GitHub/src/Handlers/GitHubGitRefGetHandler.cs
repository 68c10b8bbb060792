using System.Net.Http;
using Dispatch;
using ValraVan.Plugin.GitHub.Commands;
using ValraVan.Plugin.GitHub.Internal;
using ValraVan.SharedKernel;

namespace ValraVan.Plugin.GitHub.Handlers;

public sealed class GitHubGitRefGetHandler : ISendHandler<GitHubGitRefGetCommand>
{
    private readonly IGitHubClientFactory _clients;

    public GitHubGitRefGetHandler(IGitHubClientFactory clients) => _clients = clients;

    public async Task HandleAsync(GitHubGitRefGetCommand message, CancellationToken ct)
    {
        // Read-path repo + ref validation.
        GitHubRepoSpec.Validate(message.Repo, "Repo");
        // Leading slashes are stripped, so "/heads/main" and "heads/main" give the same path.
        ArgumentException.ThrowIfNullOrWhiteSpace(message.Ref);

        (HttpClient http, _) = await _clients.CreateAsync(message.Context, ct);

        // The ref path may contain slashes → each segment is encoded on its own.
        string path = GitHubRepoSpec.RefPath(message.Ref.TrimStart('/'), nameof(message));
        // The segments are joined with slashes, so "heads/main" keeps its slash as a path separator.
        HttpResponseMessage resp = await http.GetAsync($"/repos/{message.Repo}/git/ref/{path}", ct);
        await GitHubPlugin.EnsureSuccessAsync(resp, ct);
        message.Response = SafeJson.Parse(await resp.Content.ReadAsStringAsync(ct));
    }
}
