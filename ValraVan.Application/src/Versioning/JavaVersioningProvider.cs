/*
 * Finds Java build manifests by file name and reads or rewrites the project's own version inside
 * them with regular expressions, without running Maven or Gradle. ReadVersion and WriteVersion
 * share ExtractVersion, which takes the Maven path for pom.xml and the Gradle path for every other
 * name. It returns the trimmed version text together with the untrimmed span of the value.
 * WriteVersion splices the new version into that span and leaves every other character unchanged.
 * Empty content, no match or a regex timeout yields null.
 */
using System.Text.RegularExpressions;
using ValraVan.Application.Abstractions.Versioning;
using ValraVan.SharedKernel;

namespace ValraVan.Application.Versioning;

/// <summary>
/// <c>java</c> <see cref="IVersioningProvider"/>: claims
/// <c>pom.xml</c>, <c>build.gradle</c>, and <c>build.gradle.kts</c>; reads/writes the manifest's
/// own module version — Maven's <c>&lt;artifactId&gt;X&lt;/artifactId&gt;&lt;version&gt;</c>
/// pair outside parent/dependency/plugin blocks, Gradle's <c>version = '...'</c>/<c>"..."</c>
/// assignment — via pure, regex-based string surgery (no Maven/Gradle
/// evaluation). Best-effort: anything unrecognized (empty/unparsable/unsupported manifest)
/// returns <c>null</c>, never throws — uniform with <see cref="GoVersioningProvider"/>.
/// </summary>
public sealed class JavaVersioningProvider : IVersioningProvider
{
    /// <summary>Match timeout, so a pathological/malicious manifest can't hang the scan.</summary>
    private static readonly TimeSpan MatchTimeout = TimeSpan.FromMilliseconds(250);

    /// <summary>
    /// Compared with OrdinalIgnoreCase against the last path segment, so 'POM.XML' or
    /// 'Build.Gradle' is claimed too.
    /// </summary>
    private static readonly string[] ManifestNames =
        { "pom.xml", "build.gradle", "build.gradle.kts" };

    /// <summary>
    /// Requires an &lt;artifactId&gt; element followed, after whitespace only, by a plain
    /// &lt;version&gt; tag. The value group stops at the next '&lt;', so a &lt;version&gt; that
    /// carries attributes does not match.
    /// </summary>
    private static readonly Regex MavenVersionRegex = new(
        "(?<prefix><artifactId>[^<]*</artifactId>\\s*)(?<open><version>)(?<value>[^<]*)(?<close></version>)",
        RegexOptions.Compiled | RegexOptions.Singleline,
        MatchTimeout);

    /// <summary>
    /// Each match spans one parent, dependency, dependencyManagement, plugin or pluginManagement
    /// element. The lazy body with a backreference ends the span at the first closing tag of the
    /// same name, and Singleline lets it cross lines. The \b keeps '&lt;plugins&gt;' and
    /// '&lt;dependencies&gt;' from matching.
    /// </summary>
    private static readonly Regex NestedBlockRegex = new(
        "<(?<tag>parent|dependency|dependencyManagement|plugin|pluginManagement)\\b[^>]*>.*?</\\k<tag>>",
        RegexOptions.Compiled | RegexOptions.Singleline,
        MatchTimeout);

    /// <summary>
    /// The line must start, after spaces or tabs, with 'version', then '=' and a single- or
    /// double-quoted value. [^\S\n] means whitespace other than a newline, so the assignment must
    /// fit on one line and 'versionCode = ...' is not matched. For example, '  version = "1.2.3"'
    /// gives the value '1.2.3'.
    /// </summary>
    private static readonly Regex GradleVersionRegex = new(
        "(?<prefix>(^|\\n)[^\\S\\n]*version[^\\S\\n]*=[^\\S\\n]*)(?<quote>[\"'])(?<value>[^\"']*)\\k<quote>",
        RegexOptions.Compiled,
        MatchTimeout);

    public string Language => "java";

    public IReadOnlyList<string> Claim(RepoTree tree)
    {
        ArgumentNullException.ThrowIfNull(tree);

        var claimed = new List<string>();

        foreach (string path in tree.Paths)
        {
            if (path is null)
            {
                continue;
            }

            string filename = FileName(path);

            foreach (string manifestName in ManifestNames)
            {
                if (string.Equals(filename, manifestName, StringComparison.OrdinalIgnoreCase))
                {
                    claimed.Add(path);
                    // Stop at the first matching name so that a path is added at most once.
                    break;
                }
            }
        }

        return claimed;
    }

    public SemVer? ReadVersion(string manifestPath, string manifestContent)
    {
        if (string.IsNullOrEmpty(manifestContent))
        {
            return null;
        }

        string? version = ExtractVersion(manifestPath, manifestContent, out _, out _);

        return version is null
            ? null
            : SemVer.TryParse(version);
    }

    public string? WriteVersion(string manifestPath, string manifestContent, SemVer newVersion)
    {
        ArgumentNullException.ThrowIfNull(newVersion);

        if (string.IsNullOrEmpty(manifestContent))
        {
            return null;
        }

        // The span covers the raw, untrimmed value, so padding is replaced together with the old
        // version; for example, '<version> 1.0.0 </version>' becomes '<version>2.0.0</version>'.
        string? extracted = ExtractVersion(manifestPath, manifestContent, out int valueStart, out int valueLength);

        if (extracted is null || valueStart < 0)
        {
            return null;
        }

        // Only the characters inside the span change; the text before and after it is copied
        // unchanged.
        return string.Concat(
            manifestContent.AsSpan(0, valueStart),
            newVersion.ToString().AsSpan(),
            manifestContent.AsSpan(valueStart + valueLength));
    }

    public string RootFor(string manifestPath)
    {
        if (string.IsNullOrEmpty(manifestPath))
        {
            return string.Empty;
        }

        string normalized = manifestPath.Replace('\\', '/');
        // For example, 'a\b\pom.xml' gives 'a/b', and a bare 'pom.xml' gives an empty string;
        // backslashes are returned as forward slashes.
        int slash = normalized.LastIndexOf('/');
        return slash >= 0 ? normalized[..slash] : string.Empty;
    }

    private static string? ExtractVersion(
        string manifestPath,
        string content,
        out int valueStart,
        out int valueLength)
    {
        valueStart = -1;
        valueLength = 0;

        // Only the file name decides the format, so a build.gradle.kts or any non-pom name is
        // searched with the Gradle pattern.
        return string.Equals(FileName(manifestPath), "pom.xml", StringComparison.OrdinalIgnoreCase)
            ? ExtractMavenVersion(content, out valueStart, out valueLength)
            : ExtractGradleVersion(content, out valueStart, out valueLength);
    }

    /// <summary>
    /// The first Maven <c>&lt;artifactId&gt;X&lt;/artifactId&gt;&lt;version&gt;V&lt;/version&gt;</c>
    /// pair OUTSIDE a parent/dependency/dependencyManagement/plugin/pluginManagement block.
    /// </summary>
    private static string? ExtractMavenVersion(string content, out int valueStart, out int valueLength)
    {
        valueStart = -1;
        valueLength = 0;

        try
        {
            // The block spans are collected once, and then each version candidate is checked
            // against all of them.
            MatchCollection nestedBlocks = NestedBlockRegex.Matches(content);

            foreach (Match m in MavenVersionRegex.Matches(content))
            {
                int matchIndex = m.Index;
                bool insideNestedBlock = false;

                foreach (Match block in nestedBlocks)
                {
                    // Only a candidate's start position is tested. For example, in
                    // '<parent><artifactId>p</artifactId><version>1</version></parent>' the pair
                    // is skipped, and the project's own pair after it is taken.
                    if (matchIndex >= block.Index && matchIndex < block.Index + block.Length)
                    {
                        insideNestedBlock = true;
                        break;
                    }
                }

                if (insideNestedBlock)
                {
                    continue;
                }

                Group valueGroup = m.Groups["value"];
                valueStart = valueGroup.Index;
                valueLength = valueGroup.Length;
                // The first surviving match wins; the text returned is trimmed while the reported
                // span stays raw.
                return valueGroup.Value.Trim();
            }

            return null;
        }
        catch (RegexMatchTimeoutException)
        {
            valueStart = -1;
            valueLength = 0;
            return null;
        }
    }

    private static string? ExtractGradleVersion(string content, out int valueStart, out int valueLength)
    {
        valueStart = -1;
        valueLength = 0;

        try
        {
            // Only the first assignment counts; a later 'version =' line in the same file is
            // ignored.
            Match m = GradleVersionRegex.Match(content);

            if (!m.Success)
            {
                return null;
            }

            Group valueGroup = m.Groups["value"];
            valueStart = valueGroup.Index;
            valueLength = valueGroup.Length;
            return valueGroup.Value.Trim();
        }
        catch (RegexMatchTimeoutException)
        {
            valueStart = -1;
            valueLength = 0;
            return null;
        }
    }

    private static string FileName(string path)
    {
        string normalized = path.Replace('\\', '/');
        int slash = normalized.LastIndexOf('/');
        return slash >= 0 ? normalized[(slash + 1)..] : normalized;
    }
}
