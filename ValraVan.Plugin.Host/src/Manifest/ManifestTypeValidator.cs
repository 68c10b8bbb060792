using System;
using System.Collections.Generic;
using System.Linq;
using ValraVan.Plugin.Abstractions.Manifest;

namespace ValraVan.Plugin.Host.Manifest;

/// <summary>
/// Plugin-side category checks: credentials vs configuration on the wire are
/// different port shapes and must not be confused. A secret containing type
/// strings placed under <c>requiredConfig</c> — or vice versa — is reported
/// as a warning (and optionally fatal with <c>strictTypeCategories</c>).
/// </summary>
public static class ManifestTypeValidator
{
    /// <summary>Type strings legal under <c>credentialFields[].type</c> (secret kinds).</summary>
    public static readonly IReadOnlySet<string> CredentialTypes = new HashSet<string>(
        ["password", "oauth-token", "secret-text"], StringComparer.OrdinalIgnoreCase);

    /// <summary>Type strings legal under <c>requiredConfig[].type</c>. Empty/omitted means <c>string</c>.</summary>
    public static readonly IReadOnlySet<string> ConfigTypes = new HashSet<string>(
        ["", "string", "text", "url", "email", "number", "boolean", "duration-seconds"], StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Reports category mistakes on <see cref="PluginManifest.CredentialFields"/> and
    /// <see cref="PluginManifest.RequiredConfig"/>.
    /// </summary>
    /// <param name="manifest">Manifest to inspect.</param>
    /// <param name="strictCategories">
    /// When <c>true</c>, any mis-categorised type fails the manifest load (fatal).
    /// When <c>false</c>, mis-categorised types are downgraded to warnings only.
    /// </param>
    public static ManifestTypeReport Validate(PluginManifest manifest, bool strictCategories)
    {
        var fatal = new List<string>();
        var warnings = new List<string>();

        // Credential fields must hold secret type strings. A known config type belongs in requiredConfig.
        if (manifest.CredentialFields is { Count: > 0 })
        {
            foreach (var f in manifest.CredentialFields)
            {
                // A null type becomes "", which is not a credential type but is in ConfigTypes, so
                // an untyped credential field is only a warning.
                var t = (f.Type ?? string.Empty).Trim();
                if (CredentialTypes.Contains(t))
                    continue;

                // Known config types are a placement mistake (warning); anything unknown in either
                // set is fatal regardless of strict mode.
                if (ConfigTypes.Contains(t))
                    warnings.Add($"credentialFields['{f.Key}'].type='{t}' is non-secret — should live in requiredConfig[].");
                else
                    fatal.Add(
                        $"credentialFields['{f.Key}'].type='{t}' is not a recognised credential type. " +
                        $"Allowed: {string.Join(", ", CredentialTypes)}.");
            }
        }

        // Config rows must hold non-secret config type strings. Secret kinds belong in credentialFields.
        if (manifest.RequiredConfig is { Count: > 0 })
        {
            foreach (var r in manifest.RequiredConfig)
            {
                // Empty/null type allowed: host treats omitted type as 'string'.
                var t = (r.Type ?? string.Empty).Trim();
                if (ConfigTypes.Contains(t))
                    continue;

                if (CredentialTypes.Contains(t))
                    warnings.Add($"requiredConfig['{r.Key}'].type='{t}' is a secret type — should live in credentialFields[].");
                else
                    fatal.Add(
                        $"requiredConfig['{r.Key}'].type='{t}' is not a recognised config type. " +
                        $"Allowed: {string.Join(", ", ConfigTypes.Where(s => s.Length > 0))}.");
            }
        }

        // Copy errors; add warnings only when strict mode is on.
        var all = fatal.ToList();
        // In strict mode warnings are also copied into the fatal list, so the loader throws on
        // them; the warnings list is returned unchanged either way.
        if (strictCategories)
            all.AddRange(warnings);

        return new ManifestTypeReport(all, warnings);
    }
}
