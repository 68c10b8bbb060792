using System.Globalization;
using System.Text.RegularExpressions;

namespace ValraVan.SharedKernel;

/// <summary>
/// A Semantic Versioning 2.0.0 version: MAJOR.MINOR.PATCH[-PRERELEASE][+BUILD].
/// </summary>
public sealed partial record SemVer(int Major, int Minor, int Patch, string? PreRelease = null, string? Build = null)
{
    [GeneratedRegex(
        @"^(?<major>0|[1-9]\d*)\.(?<minor>0|[1-9]\d*)\.(?<patch>0|[1-9]\d*)" +
        @"(?:-(?<pre>(?:0|[1-9]\d*|\d*[a-zA-Z-][0-9a-zA-Z-]*)(?:\.(?:0|[1-9]\d*|\d*[a-zA-Z-][0-9a-zA-Z-]*))*))?" +
        @"(?:\+(?<build>[0-9a-zA-Z-]+(?:\.[0-9a-zA-Z-]+)*))?$")]
    private static partial Regex Pattern();

    /// <summary>
    /// Parses a strict SemVer string; null when the text is null, empty or not a version
    /// (e.g. a property reference such as <c>$(VersionSuffix)</c>).
    /// </summary>
    public static SemVer? TryParse(string? text)
    {
        if (string.IsNullOrEmpty(text)) return null;
        var m = Pattern().Match(text);
        if (!m.Success
            || !int.TryParse(m.Groups["major"].Value, NumberStyles.None, CultureInfo.InvariantCulture, out var major)
            || !int.TryParse(m.Groups["minor"].Value, NumberStyles.None, CultureInfo.InvariantCulture, out var minor)
            || !int.TryParse(m.Groups["patch"].Value, NumberStyles.None, CultureInfo.InvariantCulture, out var patch))
            return null;
        return new SemVer(
            major, minor, patch,
            m.Groups["pre"].Success ? m.Groups["pre"].Value : null,
            m.Groups["build"].Success ? m.Groups["build"].Value : null);
    }

    /// <summary>The canonical text, e.g. <c>1.2.3-rc.1+sha.5</c>.</summary>
    public override string ToString()
        => $"{Major}.{Minor}.{Patch}"
           + (string.IsNullOrEmpty(PreRelease) ? "" : "-" + PreRelease)
           + (string.IsNullOrEmpty(Build) ? "" : "+" + Build);
}
