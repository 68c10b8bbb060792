using System.Text.Json;
using System.Text.RegularExpressions;

namespace ValraVan.Plugin.GitHub.Internal;

/// <summary>
/// Splits the commits of a <c>push</c> delivery into those that arrived through
/// a pull request (a merge commit or a squash merge) and those pushed directly.
/// A missing or malformed field yields no value, never an exception, because
/// this runs on untrusted inbound data.
/// </summary>
internal static partial class PushCommitParentage
{
    /// <summary>
    /// Matches a first line starting "Merge pull request #&lt;digits&gt;" plus whitespace, in any
    /// case; "Merge pull request #12 from a/b" counts, "Merge branch x" does not.
    /// </summary>
    [GeneratedRegex(@"^Merge pull request #\d+\s", RegexOptions.IgnoreCase)]
    private static partial Regex MergeCommit();

    /// <summary>
    /// Matches a first line ending in "(#&lt;digits&gt;)" with optional trailing spaces, so "Fix
    /// parser (#42)" counts as a squash merge.
    /// </summary>
    [GeneratedRegex(@"\(#\d+\)\s*$")]
    private static partial Regex SquashMerge();

    /// <summary>
    /// The total commit count of the push, the count of commits that did not
    /// come through a pull request, and the identifier of the first such commit.
    /// </summary>
    public static PushParentage Analyse(JsonElement root)
    {
        // A push with no commits array reports zero totals and no first direct commit.
        if (!root.TryGetProperty("commits", out var commits) || commits.ValueKind != JsonValueKind.Array)
        {
            return new PushParentage(0, 0, null);
        }

        var total = 0;
        var direct = 0;
        string? firstDirectCommit = null;
        foreach (var commit in commits.EnumerateArray())
        {
            total++;
            var message = commit.TryGetProperty("message", out var messageElement) && messageElement.ValueKind == JsonValueKind.String
                ? messageElement.GetString() ?? string.Empty
                : string.Empty;
            // Commits arriving through a pull request count toward the total but not toward
            // direct.
            if (HasPullRequest(message))
            {
                continue;
            }

            direct++;
            // Only the first direct commit's id is kept; a non-string id leaves it null, and a
            // later direct commit is not tried instead.
            if (firstDirectCommit is null)
            {
                firstDirectCommit = commit.TryGetProperty("id", out var id) && id.ValueKind == JsonValueKind.String
                    ? id.GetString()
                    : null;
            }
        }

        return new PushParentage(total, direct, firstDirectCommit);
    }

    /// <summary>
    /// Whether the first line of a commit message marks a pull-request merge or
    /// a squash merge.
    /// </summary>
    private static bool HasPullRequest(string message)
    {
        if (message.Length == 0)
        {
            return false;
        }

        // Only the first line is tested, so a merge phrase further down the body does not count.
        var lineEnd = message.IndexOfAny(new[] { '\r', '\n' });
        var firstLine = (lineEnd < 0 ? message : message[..lineEnd]).Trim();
        return MergeCommit().IsMatch(firstLine) || SquashMerge().IsMatch(firstLine);
    }
}
