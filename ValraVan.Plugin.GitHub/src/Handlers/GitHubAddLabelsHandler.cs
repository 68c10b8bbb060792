/*
 * Handles the add-labels command by passing its repo, issue number, labels and context to the
 * issue client and returning the client's task unawaited.
 */
using Dispatch;
using ValraVan.Plugin.GitHub.Clients;
using ValraVan.Plugin.GitHub.Commands;

namespace ValraVan.Plugin.GitHub.Handlers;

public sealed class GitHubAddLabelsHandler : ISendHandler<GitHubAddLabelsCommand>
{
    private readonly IGitHubIssueClient _client;

    public GitHubAddLabelsHandler(IGitHubIssueClient client) => _client = client;

    public Task HandleAsync(GitHubAddLabelsCommand message, CancellationToken ct)
        => _client.AddLabelsAsync(message.Repo, message.Number, message.Labels, message.Context, ct);
}
