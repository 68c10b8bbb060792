using System.Text.RegularExpressions;
using ValraVan.Application.Abstractions.Versioning;
using ValraVan.SharedKernel;

namespace ValraVan.Application.Versioning;

/// <summary>
/// The <c>dotnet</c> <see cref="IVersioningProvider"/>. Claims every <c>*.csproj</c> and
/// <c>Directory.Build.props</c>, skipping build-output paths; reads/writes the (first)
/// <c>&lt;Version&gt;</c> / <c>&lt;VersionPrefix&gt;</c> element via pure, regex-based string surgery
/// (<b>no MSBuild evaluation</b> — a value that is not a plain version literal, such as a property
/// reference like <c>$(VersionSuffix)</c>, reads as <c>null</c>).
/// </summary>
public sealed class DotNetVersioningProvider : IVersioningProvider
{
    // Case-insensitive, so '<version>' matches too.
    private static readonly Regex VersionElement = new(
        "(<(?<tag>Version|VersionPrefix)(?:\\s[^>]*)?>)(?<body>.*?)(</\\k<tag>>)",
        RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.Singleline);

    /// <inheritdoc />
    public string Language => "dotnet";

    /// <inheritdoc />
    public IReadOnlyList<string> Claim(RepoTree tree)
    {
        ArgumentNullException.ThrowIfNull(tree);

        var claimed = new List<string>();
        foreach (string path in tree.Paths)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                continue;
            }

            // Backslashes are normalized only for the checks below; the original path string is
            // what gets claimed.
            string normalized = path.Replace('\\', '/');

            // Build outputs are not manifests — skip bin/obj trees (root-anchored and nested).
            if (normalized.Contains("/bin/", StringComparison.OrdinalIgnoreCase)
                || normalized.Contains("/obj/", StringComparison.OrdinalIgnoreCase)
                || normalized.StartsWith("bin/", StringComparison.OrdinalIgnoreCase)
                || normalized.StartsWith("obj/", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            string fileName = FileName(normalized);
            if (fileName.Equals("Directory.Build.props", StringComparison.OrdinalIgnoreCase)
                || fileName.EndsWith(".csproj", StringComparison.OrdinalIgnoreCase))
            {
                claimed.Add(path);
            }
        }

        return claimed;
    }

    /// <inheritdoc />
    public SemVer? ReadVersion(string manifestPath, string manifestContent)
    {
        // Empty manifest -> null, no throw.
        if (string.IsNullOrEmpty(manifestContent))
        {
            return null;
        }

        // First occurrence only.
        Match m = VersionElement.Match(manifestContent);
        if (!m.Success)
        {
            return null;
        }

        // null (NOT throw) when empty, $(...)-valued, or otherwise not a parsable version.
        return SemVer.TryParse(m.Groups["body"].Value.Trim());
    }

    /// <inheritdoc />
    public string? WriteVersion(string manifestPath, string manifestContent, SemVer newVersion)
    {
        ArgumentNullException.ThrowIfNull(newVersion);

        if (string.IsNullOrEmpty(manifestContent))
        {
            return null;
        }

        // Read and write use the same first match, so a write replaces exactly the value a read
        // returned.
        Match m = VersionElement.Match(manifestContent);
        if (!m.Success)
        {
            return null;
        }

        // Splice via Index/Length so everything outside the element's body is preserved as-is.
        Group body = m.Groups["body"];
        // Only the body is replaced; attributes, surrounding whitespace and other elements stay
        // byte-for-byte. For body "1.2.3" at index 40 with length 5, those 5 chars become the new
        // version.
        return manifestContent.Remove(body.Index, body.Length).Insert(body.Index, newVersion.ToString());
    }

    /// <inheritdoc />
    public string RootFor(string manifestPath)
    {
        if (string.IsNullOrWhiteSpace(manifestPath))
        {
            return string.Empty;
        }

        string normalized = manifestPath.Replace('\\', '/');
        int slash = normalized.LastIndexOf('/');
        // Example: "src/App/App.csproj" gives "src/App"; a bare "App.csproj" at the root gives the
        // empty string.
        return slash >= 0 ? normalized[..slash] : string.Empty;
    }

    private static string FileName(string normalizedPath)
    {
        int slash = normalizedPath.LastIndexOf('/');
        return slash >= 0 ? normalizedPath[(slash + 1)..] : normalizedPath;
    }
}
