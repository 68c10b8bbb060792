using System.Text.RegularExpressions;

namespace ValraVan.Plugin.GitHub.Internal;

/// <summary>
/// Validation for <c>{owner}/{repo}</c> identifiers supplied via aggregate keys,
/// metadata, or replay container IDs. GitHub's actual rules: owner is
/// <c>[A-Za-z0-9-]</c> (max 39), repo is <c>[A-Za-z0-9._-]</c> (max 100). This
/// validator uses a slightly-wider shared form, and additionally rejects
/// <c>..</c> so the value can never be interpreted as path traversal even if
/// something upstream mis-splits.
/// </summary>
internal static partial class GitHubRepoSpec
{
    /// <summary>
    /// Both halves share one character class and the 100-char cap, so owners outside GitHub's
    /// stricter rules still pass.
    /// </summary>
    [GeneratedRegex(@"^[A-Za-z0-9._\-]{1,100}/[A-Za-z0-9._\-]{1,100}\z")]
    private static partial Regex OwnerRepoPattern();

    public static bool IsValid(string? ownerRepo) =>
        !string.IsNullOrEmpty(ownerRepo)
        && OwnerRepoPattern().IsMatch(ownerRepo)
        && !ownerRepo.Contains("..", StringComparison.Ordinal);

    public static string Validate(string? ownerRepo, string paramName = "repo")
    {
        if (!IsValid(ownerRepo))
            throw new ArgumentException(
                $"'{ownerRepo}' is not a valid GitHub owner/repo identifier.", paramName);
        // Returns the input unchanged on success so callers can validate and assign in one step.
        return ownerRepo!;
    }

    /// <summary>Each segment of a ref is encoded on its own, so "feature/x" keeps its slash.</summary>
    public static string RefPath(string reference, string paramName = "reference")
    {
        string[] segments = reference.Split('/');
        if (Array.Exists(segments, s => s is "." or ".."))
            throw new ArgumentException("Ref must not contain '.' or '..' segments.", paramName);
        return string.Join('/', Array.ConvertAll(segments, Uri.EscapeDataString));
    }
}
