/*
 * Lists the users who can be assigned in a repository, narrowed to those whose login contains the
 * command's query. The repo is validated first. A per-user client then fetches one page of
 * assignees, and failures go through the plugin's status check. The matching entries, each
 * re-parsed into its own document, are stored on the command's Response.
 */
using System.Net.Http;
using Dispatch;
using ValraVan.Plugin.GitHub.Commands;
using ValraVan.Plugin.GitHub.Internal;
using ValraVan.SharedKernel;

namespace ValraVan.Plugin.GitHub.Handlers;

public sealed class GitHubAssignableSearchHandler : ISendHandler<GitHubAssignableSearchCommand>
{
    private readonly IGitHubClientFactory _clients;

    public GitHubAssignableSearchHandler(IGitHubClientFactory clients) => _clients = clients;

    public async Task HandleAsync(GitHubAssignableSearchCommand message, CancellationToken ct)
    {
        // 9.2 / Lens-4 read-path repo validation.
        GitHubRepoSpec.Validate(message.Repo, "Repo");
        (HttpClient http, _) = await _clients.CreateAsync(message.Context, ct);

        HttpResponseMessage resp = await http.GetAsync(
            $"/repos/{message.Repo}/assignees?per_page={message.PerPage}", ct);
        await GitHubPlugin.EnsureSuccessAsync(resp, ct);

        System.Text.Json.JsonDocument doc = SafeJson.Parse(await resp.Content.ReadAsStringAsync(ct));
        // A body that is not an array gives an empty list instead of an error.
        if (doc.RootElement.ValueKind != System.Text.Json.JsonValueKind.Array)
        {
            message.Response = [];
            return;
        }

        // Trimmed, so " ann " matches "Joanna"; a null or blank query keeps every user.
        string? q = message.Query?.Trim();
        message.Response = doc.RootElement.EnumerateArray()
            .Where(u => string.IsNullOrEmpty(q) || MatchesLogin(u, q))
            .Select(u => SafeJson.Parse(u.GetRawText()))
            .ToList();
    }

    /// <summary>
    /// Returns false when login is missing or is not a string, and the substring match ignores
    /// case.
    /// </summary>
    private static bool MatchesLogin(System.Text.Json.JsonElement user, string query)
        => user.TryGetProperty("login", out System.Text.Json.JsonElement l) && l.ValueKind == System.Text.Json.JsonValueKind.String
            && (l.GetString() ?? string.Empty).Contains(query, StringComparison.OrdinalIgnoreCase);
}
