/*
 * Fetches a comparison of two refs in a repository and stores the parsed reply on the command. The
 * repo, base and head are checked before the client is created.
 */
using System.Net.Http;
using Dispatch;
using ValraVan.Plugin.GitHub.Commands;
using ValraVan.Plugin.GitHub.Internal;
using ValraVan.SharedKernel;

namespace ValraVan.Plugin.GitHub.Handlers;

public sealed class GitHubCompareHandler : ISendHandler<GitHubCompareCommand>
{
    private readonly IGitHubClientFactory _clients;

    public GitHubCompareHandler(IGitHubClientFactory clients) => _clients = clients;

    public async Task HandleAsync(GitHubCompareCommand message, CancellationToken ct)
    {
        // Validate BEFORE interpolation.
        GitHubRepoSpec.Validate(message.Repo, "Repo");
        ArgumentException.ThrowIfNullOrWhiteSpace(message.Base);
        ArgumentException.ThrowIfNullOrWhiteSpace(message.Head);

        (HttpClient http, _) = await _clients.CreateAsync(message.Context, ct);
        // Base and head are trimmed, each is passed through RefPath on its own, and the two
        // results are joined with "...".
        HttpResponseMessage resp = await http.GetAsync(
            $"/repos/{message.Repo}/compare/{GitHubRepoSpec.RefPath(message.Base.Trim())}...{GitHubRepoSpec.RefPath(message.Head.Trim())}", ct);
        await GitHubPlugin.EnsureSuccessAsync(resp, ct);
        message.Response = SafeJson.Parse(await resp.Content.ReadAsStringAsync(ct));
    }
}
