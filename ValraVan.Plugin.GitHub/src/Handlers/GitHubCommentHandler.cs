/*
 * Posts a comment on an issue or pull request by number. The owner comes from the command or else
 * the factory's default, and owner and repo are escaped before they enter the URL.
 */
using System.Net.Http.Json;
using Dispatch;
using ValraVan.Plugin.GitHub.Commands;
using ValraVan.SharedKernel;

namespace ValraVan.Plugin.GitHub.Handlers;

public sealed class GitHubCommentHandler : ISendHandler<GitHubCommentCommand>
{
    private readonly GitHubClientFactory _clients;

    public GitHubCommentHandler(GitHubClientFactory clients) => _clients = clients;

    public async Task HandleAsync(GitHubCommentCommand message, CancellationToken ct)
    {
        (System.Net.Http.HttpClient http, string defaultOwner) =
            await _clients.CreateAsync(message.Context, ct);

        string owner = PathSegment(message.Owner ?? defaultOwner);
        string repo = PathSegment(message.Repo);
        var body = new { body = message.Body };

        var resp = await http.PostAsJsonAsync(
            $"/repos/{owner}/{repo}/issues/{message.Number}/comments",
            body, ct);

        await GitHubPlugin.EnsureSuccessAsync(resp, ct);
        message.Response = SafeJson.Parse(await resp.Content.ReadAsStringAsync(ct));
    }

    /// <summary>
    /// Rejects "." and ".." so they cannot act as dot segments in the path; other values are
    /// escaped, so "a/b" becomes "a%2Fb", and null becomes empty.
    /// </summary>
    private static string PathSegment(string? value)
    {
        if (value is "." or "..")
            throw new System.ArgumentException($"Invalid path segment: {value}", nameof(value));
        return System.Uri.EscapeDataString(value ?? string.Empty);
    }
}
