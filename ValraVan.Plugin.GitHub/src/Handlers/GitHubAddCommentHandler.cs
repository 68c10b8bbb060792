/*
 * Handles the add-comment command by passing its repo, number, text and context straight to the
 * issue client; the handler itself adds no checks.
 */
using Dispatch;
using ValraVan.Plugin.GitHub.Clients;
using ValraVan.Plugin.GitHub.Commands;

namespace ValraVan.Plugin.GitHub.Handlers;

public sealed class GitHubAddCommentHandler : ISendHandler<GitHubAddCommentCommand>
{
    private readonly IGitHubIssueClient _client;

    public GitHubAddCommentHandler(IGitHubIssueClient client) => _client = client;

    public Task HandleAsync(GitHubAddCommentCommand message, CancellationToken ct)
        => _client.AddCommentAsync(message.Repo, message.Number, message.Text, message.Context, ct);
}
