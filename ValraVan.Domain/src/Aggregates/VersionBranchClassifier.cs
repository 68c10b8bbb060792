/*
 * Sorts a branch name into a category by its leading prefix, case-insensitively after trimming,
 * and turns that category into a version bump level. LevelFor relies on Classify, which tests the
 * feature, fix and release prefixes in that order.
 */
namespace ValraVan.Domain.Aggregates;

/// <summary>
/// Maps a branch name to a VersionBranchCategory for automatic level selection.
/// feature/* → minor, hotfix/* or bugfix/* → patch.
/// </summary>
public static class VersionBranchClassifier
{
    public static VersionBranchCategory Classify(string? branch)
    {
        if (string.IsNullOrWhiteSpace(branch))
            return VersionBranchCategory.Other;

        // Trimming lets "  Feature/login " match "feature/" after the case-insensitive check.
        var normalized = branch.Trim();

        if (HasPrefix(normalized, "feature/") || HasPrefix(normalized, "feat/"))
            return VersionBranchCategory.Feature;

        if (HasPrefix(normalized, "hotfix/") || HasPrefix(normalized, "bugfix/") || HasPrefix(normalized, "fix/"))
            return VersionBranchCategory.Fix;

        if (HasPrefix(normalized, "release/"))
            return VersionBranchCategory.Release;

        return VersionBranchCategory.Other;
    }

    /// <summary>
    /// Release and Other both yield null, meaning no automatic level.
    /// </summary>
    public static string? LevelFor(string? branch) =>
        Classify(branch) switch
        {
            VersionBranchCategory.Feature => "minor",
            VersionBranchCategory.Fix => "patch",
            _ => null
        };

    private static bool HasPrefix(string branch, string prefix) =>
        branch.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
}
