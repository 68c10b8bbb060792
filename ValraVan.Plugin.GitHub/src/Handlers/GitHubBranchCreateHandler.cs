/*
 * Creates a branch by posting a new heads ref that points at the given commit SHA. The repo,
 * branch name and SHA are validated before any of them reach the URL or the body, and the parsed
 * reply becomes the command's Response.
 */
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Json;
using Dispatch;
using ValraVan.Plugin.GitHub.Commands;
using ValraVan.Plugin.GitHub.Internal;
using ValraVan.SharedKernel;

namespace ValraVan.Plugin.GitHub.Handlers;

public sealed class GitHubBranchCreateHandler : ISendHandler<GitHubBranchCreateCommand>
{
    private readonly IGitHubClientFactory _clients;

    public GitHubBranchCreateHandler(IGitHubClientFactory clients) => _clients = clients;

    public async Task HandleAsync(GitHubBranchCreateCommand message, CancellationToken ct)
    {
        // 9.2: validate BEFORE any URL/body interpolation.
        GitHubRepoSpec.Validate(message.Repo, "Repo");
        // A null, empty or whitespace-only name or SHA throws ArgumentException before any client
        // is created.
        ArgumentException.ThrowIfNullOrWhiteSpace(message.BranchName);
        ArgumentException.ThrowIfNullOrWhiteSpace(message.Sha);

        (HttpClient http, _) = await _clients.CreateAsync(message.Context, ct);

        // A BranchName of "feature-x" becomes the ref "refs/heads/feature-x".
        var body = new Dictionary<string, object?>
        {
            ["ref"] = $"refs/heads/{message.BranchName}",
            ["sha"] = message.Sha,
        };

        HttpResponseMessage resp = await http.PostAsJsonAsync($"/repos/{message.Repo}/git/refs", body, ct);
        await GitHubPlugin.EnsureSuccessAsync(resp, ct);
        message.Response = SafeJson.Parse(await resp.Content.ReadAsStringAsync(ct));
    }
}
