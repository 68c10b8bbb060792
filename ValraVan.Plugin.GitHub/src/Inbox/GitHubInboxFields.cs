/*
 * Declares the inbox filter fields the GitHub plugin offers under the source name "github", with
 * one set for pull requests and one for issues.
 */
using ValraVan.Plugin.Abstractions.Inbox;

namespace ValraVan.Plugin.GitHub.Inbox;

/// <summary>
/// Enumerable inbox-filter fields for the GitHub plugin. pull_request./issue. are predicate-KEY PREFIXES.
/// </summary>
public sealed class GitHubInboxFields : IInboxFieldSource
{
    private const string PullRequest = "github.pull_request.";
    private const string Issue = "github.issue.";

    /// <summary>
    /// The source name matches the "github" start of both key prefixes.
    /// </summary>
    public string Source => "github";

    /// <summary>
    /// Only the two state fields carry fixed values, open and closed. The assignee and author
    /// fields list none, and "action" is shared by both prefixes with a null final argument.
    /// </summary>
    public IReadOnlyList<InboxFieldDescriptor> Fields { get; } =
    [
        new("pull_request.state", "Pull request state", InboxFieldKind.Enumerable, [PullRequest], ["open", "closed"], "state"),
        new("pull_request.assignee", "Pull request assignee", InboxFieldKind.Enumerable, [PullRequest], [], "assignee"),
        new("pull_request.user.login", "Pull request author", InboxFieldKind.Enumerable, [PullRequest], [], "user.login"),
        new("issue.state", "Issue state", InboxFieldKind.Enumerable, [Issue], ["open", "closed"], "state"),
        new("issue.assignee", "Issue assignee", InboxFieldKind.Enumerable, [Issue], [], "assignee"),
        new("issue.user.login", "Issue author", InboxFieldKind.Enumerable, [Issue], [], "user.login"),
        new("action", "Webhook action", InboxFieldKind.Enumerable, [PullRequest, Issue], [], null),
    ];
}
