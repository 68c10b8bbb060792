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
        string[] segments = message.Ref.TrimStart('/').Split('/');
        foreach (string segment in segments)
        {
            if (segment is "." or "..")
                throw new ArgumentException("Ref must not contain '.' or '..' segments.", nameof(message));
        }
        string path = string.Join('/', Array.ConvertAll(segments, Uri.EscapeDataString));
        // The segments are joined with slashes, so "heads/main" keeps its slash as a path separator.
        HttpResponseMessage resp = await http.GetAsync($"/repos/{message.Repo}/git/ref/{path}", ct);
        await GitHubPlugin.EnsureSuccessAsync(resp, ct);
        message.Response = SafeJson.Parse(await resp.Content.ReadAsStringAsync(ct));
    }
}
