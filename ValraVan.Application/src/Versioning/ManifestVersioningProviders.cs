using System.Text.RegularExpressions;
using ValraVan.Application.Abstractions.Versioning;
using ValraVan.SharedKernel;

namespace ValraVan.Application.Versioning;

/// <summary>
/// An <see cref="IVersioningProvider"/> whose manifest holds its version in one text field: it
/// claims every manifest with the given file name outside the ignored directories, and reads and
/// rewrites the first match of <c>VersionField</c> (its <c>body</c> group) in place.
/// </summary>
public abstract class ManifestVersioningProvider : IVersioningProvider
{
    /// <inheritdoc />
    public abstract string Language { get; }

    /// <summary>The manifest's file name, matched exactly.</summary>
    protected abstract string ManifestFileName { get; }

    /// <summary>Directory names whose contents are never claimed (vendored or built code).</summary>
    protected abstract IReadOnlyList<string> IgnoredDirectories { get; }

    /// <summary>Finds the version value; the group <c>body</c> is the version text.</summary>
    protected abstract Regex VersionField { get; }

    /// <inheritdoc />
    public IReadOnlyList<string> Claim(RepoTree tree)
    {
        ArgumentNullException.ThrowIfNull(tree);
        var claimed = new List<string>();
        foreach (string path in tree.Paths)
        {
            if (string.IsNullOrWhiteSpace(path)) continue;
            string[] segments = path.Replace('\\', '/').Split('/');
            if (segments[^1] != ManifestFileName) continue;
            if (segments[..^1].Any(s => IgnoredDirectories.Contains(s))) continue;
            claimed.Add(path);
        }

        return claimed;
    }

    /// <inheritdoc />
    public SemVer? ReadVersion(string manifestPath, string manifestContent)
    {
        if (string.IsNullOrEmpty(manifestContent)) return null;
        Match m = VersionField.Match(manifestContent);
        return m.Success ? SemVer.TryParse(m.Groups["body"].Value.Trim()) : null;
    }

    /// <inheritdoc />
    public string? WriteVersion(string manifestPath, string manifestContent, SemVer newVersion)
    {
        ArgumentNullException.ThrowIfNull(newVersion);
        if (string.IsNullOrEmpty(manifestContent)) return null;
        Match m = VersionField.Match(manifestContent);
        if (!m.Success) return null;
        Group body = m.Groups["body"];
        return manifestContent.Remove(body.Index, body.Length).Insert(body.Index, newVersion.ToString());
    }

    /// <inheritdoc />
    public string RootFor(string manifestPath)
    {
        if (string.IsNullOrWhiteSpace(manifestPath)) return string.Empty;
        string normalized = manifestPath.Replace('\\', '/');
        int slash = normalized.LastIndexOf('/');
        return slash >= 0 ? normalized[..slash] : string.Empty;
    }
}

/// <summary><c>node</c>: the <c>"version"</c> field of <c>package.json</c>.</summary>
public sealed class NodeVersioningProvider : ManifestVersioningProvider
{
    private static readonly Regex Field = new("\"version\"\\s*:\\s*\"(?<body>[^\"]*)\"", RegexOptions.Compiled);

    public override string Language => "node";
    protected override string ManifestFileName => "package.json";
    protected override IReadOnlyList<string> IgnoredDirectories => ["node_modules"];
    protected override Regex VersionField => Field;
}

/// <summary><c>python</c>: the <c>version = "…"</c> line of <c>pyproject.toml</c>.</summary>
public sealed class PythonVersioningProvider : ManifestVersioningProvider
{
    private static readonly Regex Field = new("^\\s*version\\s*=\\s*[\"'](?<body>[^\"']*)[\"']", RegexOptions.Compiled | RegexOptions.Multiline);

    public override string Language => "python";
    protected override string ManifestFileName => "pyproject.toml";
    protected override IReadOnlyList<string> IgnoredDirectories => [".venv", "venv", "site-packages"];
    protected override Regex VersionField => Field;
}

/// <summary><c>rust</c>: the <c>version = "…"</c> line of <c>Cargo.toml</c>.</summary>
public sealed class RustVersioningProvider : ManifestVersioningProvider
{
    private static readonly Regex Field = new("^\\s*version\\s*=\\s*\"(?<body>[^\"]*)\"", RegexOptions.Compiled | RegexOptions.Multiline);

    public override string Language => "rust";
    protected override string ManifestFileName => "Cargo.toml";
    protected override IReadOnlyList<string> IgnoredDirectories => ["target"];
    protected override Regex VersionField => Field;
}
