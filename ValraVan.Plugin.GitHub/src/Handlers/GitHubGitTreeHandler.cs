/*
 * Fetches a repository's full tree for a ref, recursively, after validating the repo and the ref,
 * and stores the parsed reply on the command.
 */
using System.Net.Http;
using Dispatch;
using ValraVan.Plugin.GitHub.Commands;
using ValraVan.Plugin.GitHub.Internal;
using ValraVan.SharedKernel;

namespace ValraVan.Plugin.GitHub.Handlers;

public sealed class GitHubGitTreeHandler : ISendHandler<GitHubGitTreeCommand>
{
    private readonly IGitHubClientFactory _clients;

    public GitHubGitTreeHandler(IGitHubClientFactory clients) => _clients = clients;

    public async Task HandleAsync(GitHubGitTreeCommand message, CancellationToken ct)
    {
        // 9.2 / Lens-4 read-path repo + ref validation.
        GitHubRepoSpec.Validate(message.Repo, "Repo");
        // A blank ref throws before the client is created.
        ArgumentException.ThrowIfNullOrWhiteSpace(message.Ref);

        (HttpClient http, _) = await _clients.CreateAsync(message.Context, ct);

        // Leading slashes are dropped and the whole ref is escaped as one segment, so
        // "/heads/main" becomes "heads%2Fmain".
        string refSlash = Uri.EscapeDataString(message.Ref.TrimStart('/'));
        HttpResponseMessage resp = await http.GetAsync(
            $"/repos/{message.Repo}/git/trees/{refSlash}?recursive=1", ct);
        await GitHubPlugin.EnsureSuccessAsync(resp, ct);
        message.Response = SafeJson.Parse(await resp.Content.ReadAsStringAsync(ct));
    }
}
