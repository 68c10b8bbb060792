/*
 * Creates an issue with a title, a body and optional labels in the command's repository. The owner
 * comes from the command or else the factory's default, and owner and repo are escaped before the
 * URL is built. The parsed reply becomes Response.
 */
using System.Collections.Generic;
using System.Net.Http.Json;
using Dispatch;
using ValraVan.Plugin.GitHub.Commands;
using ValraVan.SharedKernel;

namespace ValraVan.Plugin.GitHub.Handlers;

public sealed class GitHubIssueCreateHandler : ISendHandler<GitHubIssueCreateCommand>
{
    private readonly GitHubClientFactory _clients;

    public GitHubIssueCreateHandler(GitHubClientFactory clients) => _clients = clients;

    public async Task HandleAsync(GitHubIssueCreateCommand message, CancellationToken ct)
    {
        (System.Net.Http.HttpClient http, string defaultOwner) =
            await _clients.CreateAsync(message.Context, ct);

        string owner = PathSegment(message.Owner ?? defaultOwner);
        string repo = PathSegment(message.Repo);

        var body = new Dictionary<string, object>
        {
            ["title"] = message.Title,
            ["body"] = message.Body
        };

        // Labels are sent only when the array is non-null and has at least one entry; otherwise
        // the field is left out.
        if (message.Labels is { Length: > 0 })
            body["labels"] = message.Labels;

        var response = await http.PostAsJsonAsync(
            $"/repos/{owner}/{repo}/issues", body, ct);

        await GitHubPlugin.EnsureSuccessAsync(response, ct);
        message.Response = SafeJson.Parse(await response.Content.ReadAsStringAsync(ct));
    }

    /// <summary>
    /// "." and ".." throw, and null becomes an empty segment.
    /// </summary>
    private static string PathSegment(string? value)
    {
        if (value is "." or "..")
            throw new System.ArgumentException($"Invalid path segment: {value}", nameof(value));
        return System.Uri.EscapeDataString(value ?? string.Empty);
    }
}
