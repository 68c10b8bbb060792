using System.Globalization;
using System.Text.Json;
using ValraVan.Plugin.Abstractions.Inbox;

namespace ValraVan.Plugin.GitHub.Inbox;

/// <summary>
/// Offered verbs for GitHub inbox subjects. Every offered action is a bounded,
/// idempotent <b>id-scoped provider read</b> against the repository and number
/// read off the subject's own content. It never offers a GitHub-side mutation:
/// no comment, label or review created, no status or response granted.
/// </summary>
public sealed class GitHubInboxActionProvider : IInboxActionProvider
{
    public string PluginKey => "github";

    public IReadOnlyList<InboxOfferedAction> ActionsFor(InboxActionSubject subject)
    {
        ArgumentNullException.ThrowIfNull(subject);

        var contentType = subject.ContentType ?? string.Empty;

        // Repository subjects are refreshed in place from the repository named
        // in the aggregate key — no GitHub side-effect.
        if (string.Equals(contentType, "github.aggregate.repo", StringComparison.Ordinal))
        {
            var repoFromKey = RepoFromKey(subject.AggregateKey);
            if (repoFromKey is not null)
            {
                return [Read("repo", repoFromKey)];
            }
        }

        // A repository subject whose key yields no owner/repo also lands here and is judged by its
        // content like any other subject.
        if (subject.Content is null || subject.Content.Value.ValueKind != JsonValueKind.Object)
        {
            return [];
        }

        // PR work subjects carry the repository and the number on the data.
        if (contentType.StartsWith("github.pull_request.", StringComparison.Ordinal))
        {
            var repo = Repo(subject.Content.Value);
            if (repo is not null && Number(subject.Content.Value, "pull_request") is { } number)
            {
                return [Read("pr", repo, number)];
            }
        }

        // This prefix has no trailing dot, so "github.issue" and "github.issue_comment..." both
        // match.
        if (contentType.StartsWith("github.issue", StringComparison.Ordinal))
        {
            var repo = Repo(subject.Content.Value);
            if (repo is not null && Number(subject.Content.Value, "issue") is { } number)
            {
                return [Read("issue", repo, number)];
            }
        }

        return [];
    }

    private static InboxOfferedAction Read(string resource, string fullName, int? number = null)
    {
        // A name with no slash, or one at index 0, gets an empty owner and the whole string as
        // repo.
        var slash = fullName.IndexOf('/', StringComparison.Ordinal);
        var owner = slash > 0 ? fullName[..slash] : string.Empty;
        var repo = slash > 0 ? fullName[(slash + 1)..] : fullName;
        var parameters = new Dictionary<string, string>
        {
            ["resource"] = resource,
            ["owner"] = owner,
            ["repo"] = repo,
        };
        if (number is not null)
        {
            parameters["number"] = number.Value.ToString(CultureInfo.InvariantCulture);
        }

        return new InboxOfferedAction(
            Operation: $"github.{resource}_read",
            Label: "Refresh from GitHub",
            Parameters: parameters);
    }

    // The "owner/repo" segment of a repository aggregate key, recovered
    // without a GitHub round trip.
    private static string? RepoFromKey(string? aggregateKey)
    {
        if (string.IsNullOrWhiteSpace(aggregateKey))
        {
            return null;
        }

        var parts = aggregateKey.Split(':', 3);
        // Only the presence of a slash is checked; the segment is not validated as a repository
        // name.
        if (parts.Length != 3 || !parts[2].Contains('/', StringComparison.Ordinal))
        {
            return null;
        }

        return parts[2];
    }

    private static string? Repo(JsonElement root)
    {
        if (!root.TryGetProperty("repository", out var repository)
            || repository.ValueKind != JsonValueKind.Object
            || !repository.TryGetProperty("full_name", out var fullName)
            || fullName.ValueKind != JsonValueKind.String)
        {
            return null;
        }

        return fullName.GetString();
    }

    private static int? Number(JsonElement root, string key)
    {
        if (!root.TryGetProperty(key, out var part)
            || part.ValueKind != JsonValueKind.Object
            || !part.TryGetProperty("number", out var number)
            || !number.TryGetInt32(out var value)
            || value <= 0)
        {
            return null;
        }

        return value;
    }
}
