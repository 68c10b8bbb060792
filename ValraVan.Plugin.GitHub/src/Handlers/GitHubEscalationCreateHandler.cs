/*
 * Opens an issue that escalates a conversation, after validating the repo. The body keeps any text
 * from the command and adds a fixed creation note, which carries the thread marker when there is
 * one. The title falls back to a fixed text.
 */
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Json;
using Dispatch;
using ValraVan.Plugin.GitHub.Commands;
using ValraVan.Plugin.GitHub.Internal;
using ValraVan.SharedKernel;

namespace ValraVan.Plugin.GitHub.Handlers;

public sealed class GitHubEscalationCreateHandler : ISendHandler<GitHubEscalationCreateCommand>
{
    private readonly IGitHubClientFactory _clients;

    public GitHubEscalationCreateHandler(IGitHubClientFactory clients) => _clients = clients;

    public async Task HandleAsync(GitHubEscalationCreateCommand message, CancellationToken ct)
    {
        // 9.2: validate BEFORE interpolation.
        GitHubRepoSpec.Validate(message.Repo, "Repo");
        (HttpClient http, _) = await _clients.CreateAsync(message.Context, ct);
        // 11.1: stamp the thread token as a marker on the escalation issue. Appended to the body only —
        // never the title. No thread token ⇒ no marker.
        string? marker = GitHubThreadMarker.Wrap(message.ThreadToken);
        string stampedBody = (marker == null
            ? "Created via ValraVan escalation."
            : "Created via ValraVan escalation. " + marker);
        // With Body "Help" and marker M, the result is "Help", a blank line, then "Created via
        // ValraVan escalation. M"; a blank Body leaves only the note.
        string body = string.IsNullOrWhiteSpace(message.Body) ? stampedBody : message.Body + "\n\n" + stampedBody;
        var payload = new Dictionary<string, object?>
        {
            ["title"] = string.IsNullOrWhiteSpace(message.Title) ? "Escalation from ValraVan" : message.Title,
            ["body"] = body,
        };
        // The assignees field is left out entirely when the login is blank.
        if (!string.IsNullOrWhiteSpace(message.AssigneeLogin))
            payload["assignees"] = new[] { message.AssigneeLogin };
        HttpResponseMessage resp = await http.PostAsJsonAsync($"/repos/{message.Repo}/issues", payload, ct);
        await GitHubPlugin.EnsureSuccessAsync(resp, ct);
        message.Response = SafeJson.Parse(await resp.Content.ReadAsStringAsync(ct));
    }
}
