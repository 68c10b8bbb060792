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
        // 9.2: validate BEFORE interpolation.
        GitHubRepoSpec.Validate(message.Repo, "Repo");
        // Base and head must be non-blank; they are trimmed and joined with three dots, e.g.
        // "main...feature".
        ArgumentException.ThrowIfNullOrWhiteSpace(message.Base);
        ArgumentException.ThrowIfNullOrWhiteSpace(message.Head);

        (HttpClient http, _) = await _clients.CreateAsync(message.Context, ct);
        HttpResponseMessage resp = await http.GetAsync(
            $"/repos/{message.Repo}/compare/{RefPath(message.Base.Trim())}...{RefPath(message.Head.Trim())}", ct);
        await GitHubPlugin.EnsureSuccessAsync(resp, ct);
        message.Response = SafeJson.Parse(await resp.Content.ReadAsStringAsync(ct));
    }

    /// <summary>Each segment of a ref is encoded on its own, so "feature/x" keeps its slash.</summary>
    private static string RefPath(string reference)
    {
        string[] segments = reference.Split('/');
        if (Array.Exists(segments, s => s is "." or ".."))
            throw new ArgumentException("Ref must not contain '.' or '..' segments.", nameof(reference));
        return string.Join('/', Array.ConvertAll(segments, Uri.EscapeDataString));
    }
}
