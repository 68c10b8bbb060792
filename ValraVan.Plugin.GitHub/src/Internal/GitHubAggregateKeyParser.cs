namespace ValraVan.Plugin.GitHub.Internal;

/// <summary>
/// Parse GitHub inbox-aggregate keys back into their components.
///
/// Key shape (from the handlers):
///   <c>github:&lt;kind&gt;:&lt;owner/repo&gt;#&lt;number&gt;</c>
/// This parser covers the PR/issue pair.
/// </summary>
internal static class GitHubAggregateKeyParser
{
    /// <summary>Returns null when the key isn't a github PR/issue aggregate.</summary>
    public static (string Owner, string Repo, int Number, bool IsPr)? TryParse(string aggregateKey)
    {
        // Shape: github:<kind>:<owner/repo>#<number>
        var parts = aggregateKey.Split(':', 3);
        // Limit of 3 keeps any further colons in the target part; those then fail the number or
        // repo checks.
        if (parts.Length != 3 || parts[0] != "github") return null;

        bool? isPr = parts[1] switch
        {
            "pr"    => true,
            "issue" => false,
            _       => null,
        };
        if (isPr is null) return null;

        var ownerRepoAndNumber = parts[2];
        var hash = ownerRepoAndNumber.LastIndexOf('#');
        // hash <= 0 rejects a missing '#' and one at the start, which would leave no owner/repo.
        if (hash <= 0 || !int.TryParse(ownerRepoAndNumber[(hash + 1)..], out var number))
            return null;

        var ownerRepo = ownerRepoAndNumber[..hash];
        var slash = ownerRepo.IndexOf('/');
        if (slash <= 0) return null;
        if (!GitHubRepoSpec.IsValid(ownerRepo)) return null;

        // The second element is the full "owner/repo", not the repo name alone.
        return (ownerRepo[..slash], ownerRepo, number, isPr.Value);
    }

    /// <summary>
    /// Parse <c>"owner/repo"</c> out of any github aggregate key — including the
    /// repo-scoped keys (<c>github:repo:owner/repo</c>) and
    /// push / release / deployment keys, not just the PR/issue shape
    /// <see cref="TryParse"/> covers. Returns null when the key doesn't reference a
    /// GitHub repo.
    /// </summary>
    public static string? TryParseUnitOfWork(string aggregateKey)
    {
        // Shape: github:<kind>:<target>
        //   target for pr/issue: owner/repo#number
        //   target for repo: owner/repo
        //   target for push/release/deployment: owner/repo:<trailing segment>
        var segments = aggregateKey.Split(':', 4);
        if (segments.Length < 3 || segments[0] != "github") return null;

        string ownerRepo;
        switch (segments[1])
        {
            case "issue":
            case "pr":
                if (segments.Length != 3) return null;
                var hash = segments[2].LastIndexOf('#');
                if (hash <= 0) return null;
                ownerRepo = segments[2][..hash];
                break;

            case "repo":
                if (segments.Length != 3) return null;
                ownerRepo = segments[2];
                break;

            case "push":
            case "release":
            case "deployment":
                // A non-empty trailing segment is required.
                if (segments.Length != 4 || segments[3].Length == 0) return null;
                ownerRepo = segments[2];
                break;

            default:
                return null;
        }

        return GitHubRepoSpec.IsValid(ownerRepo) ? ownerRepo : null;
    }

    /// <summary>
    /// Extract the branch name from a push aggregate key. Returns null for non-push
    /// aggregates or when the trailing segment isn't a branch ref.
    /// </summary>
    public static string? TryParsePushBranch(string aggregateKey)
    {
        var segments = aggregateKey.Split(':', 4);
        if (segments.Length != 4 || segments[0] != "github" || segments[1] != "push")
            return null;
        const string prefix = "refs/heads/";
        if (!segments[3].StartsWith(prefix, StringComparison.Ordinal)) return null;
        // Example: "github:push:octo/app:refs/heads/main" gives "main"; tags and other refs give
        // null.
        return segments[3][prefix.Length..];
    }
}
