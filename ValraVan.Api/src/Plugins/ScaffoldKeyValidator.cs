using System.Text.RegularExpressions;

namespace ValraVan.Api.Plugins;

/// <summary>
/// Manage-macros plugin scaffold (B2) — validation and naming helpers. The host's
/// pattern (bootstrap plugins): plugin key "kaggle-dataset-runner" → package/
/// assembly "ValraVan.Plugin.KaggleDatasetRunner". Drop-in auto-load uses a
/// "plugins*" build-output folder (plugins/, plugins-local/) which the host
/// discovery globs.
/// </summary>
public static class ScaffoldKeyValidator
{
    // kebab, 2..64 chars, lower-case first segment body; system namespaces reserved.
    private static readonly Regex KeyPattern = new(@"^[a-z](?:[a-z0-9]|-(?=[a-z0-9])){1,63}$",
        RegexOptions.Compiled);

    /// <summary>
    /// OrdinalIgnoreCase makes "GitHub" and "github" collide. The pattern already rejects
    /// upper-case keys, so IsValid is unaffected by this, but IsReserved is.
    /// </summary>
    private static readonly HashSet<string> ReservedKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "platform-self", "human-in-loop", "telegram", "github", "jira", "system", "core",
        "host", "admin", "internal", "valravan"
    };

    /// <summary>True if the plugin key **collides with** a reserved id —
    /// host, bootstrap (`platform-self`, `human-in-loop`) or a core integration
    /// (telegram/github/…). The comparison ignores case; a key that only
    /// shares part of its name with a reserved id is NOT reserved.</summary>
    public static bool IsReserved(string key) => !string.IsNullOrEmpty(key) && ReservedKeys.Contains(key);

    /// <summary>True if the key is non-empty, matches the kebab-case pattern and
    /// is not reserved.</summary>
    public static bool IsValid(string key) => !string.IsNullOrEmpty(key) && KeyPattern.IsMatch(key) && !ReservedKeys.Contains(key);

    /// <summary>
    /// "my-dataset" → "MyDataset" — the PascalCase segment that is inserted in
    /// BOTH the plugin assembly/namespace (`ValraVan.Plugin.&lt;Pascal&gt;`) and
    /// the typed-Settings class name. Each `-` is dropped and the character
    /// after it is upper-cased.
    /// </summary>
    public static string ToPascal(string key)
    {
        // The key is not validated here, so callers should pass a key that IsValid accepts. A null
        // key throws on Length, and an empty key yields an empty string.
        var sb = new System.Text.StringBuilder(key.Length);
        bool upper = true;
        foreach (var c in key)
        {
            // Leading, trailing or doubled hyphens are simply dropped. For example, "a--b" gives
            // "AB".
            if (c == '-') { upper = true; continue; }
            // Only the first character and each character after a hyphen is upper-cased. Digits
            // pass through unchanged, so "v2-runner" gives "V2Runner".
            sb.Append(upper ? char.ToUpperInvariant(c) : c);
            upper = false;
        }
        return sb.ToString();
    }
}
