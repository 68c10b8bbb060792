/*
 * Exposes GitHub aggregate keys to the inbox through GitHubAggregateKeyParser. Enrich turns a
 * parsable key into string-valued owner, repo, number and pull-request flag fields, looked up
 * case-insensitively, or returns null for other keys. TryDeriveUnitOfWork defers to the parser
 * except for pushes to a branch other than main or master.
 */
using System.Globalization;
using ValraVan.Plugin.Abstractions.Inbox;
using ValraVan.Plugin.GitHub.Internal;

namespace ValraVan.Plugin.GitHub.Inbox;

public sealed class GitHubAggregateKeyEnricher : IAggregateKeyEnricher
{
    public string Source => "github";

    public IReadOnlyDictionary<string, object>? Enrich(string aggregateKey)
    {
        if (GitHubAggregateKeyParser.TryParse(aggregateKey) is not { } parsed)
        {
            return null;
        }

        return new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
        {
            ["owner"] = parsed.Owner,
            ["repo"] = parsed.Repo,
            ["number"] = parsed.Number.ToString(CultureInfo.InvariantCulture),
            ["isPullRequest"] = parsed.IsPr ? "true" : "false",
        };
    }

    public string? TryDeriveUnitOfWork(string aggregateKey, string title)
    {
        var pushBranch = GitHubAggregateKeyParser.TryParsePushBranch(aggregateKey);
        // A key with no push branch, or a push to main or master, goes on to the parser.
        if (pushBranch is not null && pushBranch is not "main" and not "master")
        {
            // Pushes to a non-default branch yield no repository unit of work.
            return null;
        }

        return GitHubAggregateKeyParser.TryParseUnitOfWork(aggregateKey);
    }
}
