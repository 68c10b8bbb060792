using Dispatch;
using ValraVan.Plugin.GitHub.Commands;
using ValraVan.Plugin.SDK;
using ValraVan.SharedKernel;

namespace ValraVan.Plugin.GitHub.Handlers;

/// <summary>
/// Maps a resource kind to a path under owner/repo; the comparison ignores case.
/// </summary>
public sealed class GitHubGetByIdHandler : ISendHandler<GitHubGetByIdCommand>
{
    private readonly GitHubClientFactory _clients;

    public GitHubGetByIdHandler(GitHubClientFactory clients) => _clients = clients;

    public async Task HandleAsync(GitHubGetByIdCommand message, CancellationToken ct)
    {
        (System.Net.Http.HttpClient http, string defaultOwner) =
            await _clients.CreateAsync(message.Context, ct);

        string owner = message.Owner ?? defaultOwner;
        // Only issue, pr, repo and commit are accepted; anything else throws INVALID_RESOURCE
        // before any request.
        string url = message.Resource.ToLowerInvariant() switch
        {
            "issue" => $"/repos/{owner}/{message.Repo}/issues/{message.Number}",
            "pr" => $"/repos/{owner}/{message.Repo}/pulls/{message.Number}",
            "repo" => $"/repos/{owner}/{message.Repo}",
            "commit" => $"/repos/{owner}/{message.Repo}/commits/{message.Sha}",
            _ => throw new PluginException(
                $"Unknown resource: {message.Resource.ToLowerInvariant()}", "INVALID_RESOURCE")
        };

        var resp = await http.GetAsync(url, ct);
        await GitHubPlugin.EnsureSuccessAsync(resp, ct);
        message.Response = SafeJson.Parse(await resp.Content.ReadAsStringAsync(ct));
    }
}
