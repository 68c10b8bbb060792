using System.Text.RegularExpressions;

namespace ValraVan.Plugin.Host.Storage;

/// <summary>
/// Naming conventions for plugin-owned relational resources:
/// Postgres schemas, roles, and Vault credential paths.
/// </summary>
public static partial class PluginRelationalNaming
{
    /// <summary>Maximum length of the normalised plugin_key segment (keeps identifiers within the 63-char Postgres limit).</summary>
    public const int MaxKeyLength = 53; // "plugin_" (7) + 53 = 60 ≤ 63 PG limit

    /// <summary>
    /// Normalises a plugin_key to lowercase with non-alphanumeric/underscore chars replaced by underscore.
    /// </summary>
    public static string NormalizeKey(string pluginKey)
    {
        ArgumentNullException.ThrowIfNull(pluginKey);
        // Normalise: lowercase + replace non-alnum/underscore with '_'
        string normalised = pluginKey.ToLowerInvariant();
        // Distinct keys can collide after normalising: "My-Plugin" and "my.plugin" both become
        // "my_plugin"; truncation can also collide long keys.
        normalised = IllegalChars().Replace(normalised, "_");
        // Truncate to MaxKeyLength
        if (normalised.Length > MaxKeyLength)
            normalised = normalised[..MaxKeyLength];
        // An empty key stays empty and then fails NormalizedKeyPattern, which needs at least one
        // character.
        return normalised;
    }

    [GeneratedRegex("[^a-z0-9_]", RegexOptions.CultureInvariant)]
    private static partial Regex IllegalChars();

    [GeneratedRegex(@"^[a-z0-9_]{1,53}\z", RegexOptions.CultureInvariant)]
    public static partial Regex NormalizedKeyPattern();

    /// <summary>Postgres schema name for the plugin's owned data.</summary>
    public static string SchemaName(string normalizedKey) => $"plugin_{normalizedKey}";

    /// <summary>Postgres role name for the plugin's owned data.</summary>
    public static string RoleName(string normalizedKey) => $"gf_plugin_{normalizedKey}";

    /// <summary>Vault path where the plugin's password is stored; its role serves every tenant, so the path names no tenant.</summary>
    public static string PasswordVaultPath(string pluginKey)
        => $"_infra/plugin-db/{pluginKey}";
}
