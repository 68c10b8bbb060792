using ValraVan.Application.Abstractions.Versioning;
using ValraVan.SharedKernel;

namespace ValraVan.Application.Versioning;

/// <summary>
/// <c>go</c> <see cref="IVersioningProvider"/>: detect-only.
/// <c>go.mod</c> carries no manifest version (releases are git tags), so it claims
/// every <c>go.mod</c> but contributes no read/write (<see cref="ReadVersion"/> → <c>null</c>,
/// <see cref="WriteVersion"/> → <c>null</c>).
/// </summary>
public sealed class GoVersioningProvider : IVersioningProvider
{
    /// <inheritdoc />
    public string Language => "go";

    /// <inheritdoc />
    public IReadOnlyList<string> Claim(RepoTree tree)
    {
        ArgumentNullException.ThrowIfNull(tree);

        var claimed = new List<string>();
        foreach (string path in tree.Paths)
        {
            if (string.IsNullOrEmpty(path))
            {
                continue;
            }

            // Filename comparison here is case-sensitive and exact, so "GO.MOD" or "go.mod.bak" is
            // not claimed.
            if (FileName(path) == "go.mod")
            {
                claimed.Add(path);
            }
        }

        return claimed;
    }

    /// <inheritdoc />
    public SemVer? ReadVersion(string manifestPath, string manifestContent)
    {
        // go.mod has NO version element — the module version IS the git tag/release.
        return null;
    }

    /// <inheritdoc />
    public string? WriteVersion(string manifestPath, string manifestContent, SemVer newVersion)
    {
        // Nothing to write: go.mod holds no version.
        return null;
    }

    /// <inheritdoc />
    public string RootFor(string manifestPath)
    {
        if (string.IsNullOrEmpty(manifestPath))
        {
            return string.Empty;
        }

        string normalized = manifestPath.Replace('\\', '/');
        int slash = normalized.LastIndexOf('/');
        // Example: "svc/api/go.mod" gives "svc/api"; a root "go.mod" gives the empty string.
        return slash >= 0 ? normalized[..slash] : string.Empty;
    }

    private static string FileName(string path)
    {
        string normalized = path.Replace('\\', '/');
        int slash = normalized.LastIndexOf('/');
        return slash >= 0 ? normalized[(slash + 1)..] : normalized;
    }
}
