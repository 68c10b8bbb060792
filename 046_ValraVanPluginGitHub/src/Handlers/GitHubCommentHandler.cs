using System.Net.Http.Json;
using Dispatch;
using ValraVan.Plugin.GitHub.Commands;
using ValraVan.SharedKernel;

namespace ValraVan.Plugin.GitHub.Handlers;

/// <summary>
/// Uses the concrete factory. Owner falls back to the configured default, and Repo here is the bare
/// name.
/// </summary>
public sealed class GitHubCommentHandler : ISendHandler<GitHubCommentCommand>
{
    private readonly GitHubClientFactory _clients;

    public GitHubCommentHandler(GitHubClientFactory clients) => _clients = clients;

    public async Task HandleAsync(GitHubCommentCommand message, CancellationToken ct)
    {
        (System.Net.Http.HttpClient http, string defaultOwner) =
            await _clients.CreateAsync(message.Context, ct);

        string owner = message.Owner ?? defaultOwner;
        var body = new { body = message.Body };

        var resp = await http.PostAsJsonAsync(
            $"/repos/{owner}/{message.Repo}/issues/{message.Number}/comments",
            body, ct);

        await GitHubPlugin.EnsureSuccessAsync(resp, ct);
        message.Response = SafeJson.Parse(await resp.Content.ReadAsStringAsync(ct));
    }
}
