/*
 * Fetches one issue, pull request, repository or commit, identified by number or SHA. The URL is
 * built from the command's resource name and the escaped owner and repo. The owner defaults to the
 * factory's value, and the parsed reply becomes Response.
 */
using Dispatch;
using ValraVan.Plugin.GitHub.Commands;
using ValraVan.Plugin.SDK;
using ValraVan.SharedKernel;

namespace ValraVan.Plugin.GitHub.Handlers;

public sealed class GitHubGetByIdHandler : ISendHandler<GitHubGetByIdCommand>
{
    private readonly GitHubClientFactory _clients;

    public GitHubGetByIdHandler(GitHubClientFactory clients) => _clients = clients;

    public async Task HandleAsync(GitHubGetByIdCommand message, CancellationToken ct)
    {
        (System.Net.Http.HttpClient http, string defaultOwner) =
            await _clients.CreateAsync(message.Context, ct);

        string owner = Segment(message.Owner ?? defaultOwner);
        string repo = Segment(message.Repo);
        // The name is matched case-insensitively, so "PR" selects the pulls path; any other name
        // throws a PluginException with code INVALID_RESOURCE.
        string url = message.Resource.ToLowerInvariant() switch
        {
            "issue" => $"/repos/{owner}/{repo}/issues/{message.Number}",
            "pr" => $"/repos/{owner}/{repo}/pulls/{message.Number}",
            "repo" => $"/repos/{owner}/{repo}",
            "commit" => $"/repos/{owner}/{repo}/commits/{Segment(message.Sha)}",
            _ => throw new PluginException(
                $"Unknown resource: {message.Resource.ToLowerInvariant()}", "INVALID_RESOURCE")
        };

        var resp = await http.GetAsync(url, ct);
        await GitHubPlugin.EnsureSuccessAsync(resp, ct);
        message.Response = SafeJson.Parse(await resp.Content.ReadAsStringAsync(ct));
    }

    /// <summary>
    /// Unlike the PathSegment helpers elsewhere, a dot segment here throws a PluginException rather
    /// than an ArgumentException; null becomes an empty segment.
    /// </summary>
    private static string Segment(string? value)
    {
        if (value is "." or "..")
            throw new PluginException($"Invalid path segment: {value}", "INVALID_RESOURCE");
        return Uri.EscapeDataString(value ?? string.Empty);
    }
}
