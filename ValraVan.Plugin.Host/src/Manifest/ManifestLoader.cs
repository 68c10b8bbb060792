using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Text.RegularExpressions;
using ValraVan.Plugin.Abstractions.Manifest;

namespace ValraVan.Plugin.Host.Manifest;

/// <summary>
/// Reads and validates a <c>plugin.json</c> manifest from disk or from an
/// embedded assembly resource.
/// </summary>
public sealed class ManifestLoader
{
    private const string ManifestFileName = "plugin.json";

    // Alignment: read .plugin.json from embedded assemblies; it holds the plain PluginManifest shape.
    // Failure mode: property aliases here would not apply to resources authored as .plugin.json.
    private static readonly JsonSerializerOptions s_embeddedOptions = new()
    {
        PropertyNameCaseInsensitive = true
    };

    // Alignment: camelCase manifest files on disk; PropertyNamingPolicy is set explicitly so we
    // don't depend on framework defaults. Trailing commas and comments are tolerated.
    private static readonly JsonSerializerOptions s_options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        AllowTrailingCommas = true,
        ReadCommentHandling = JsonCommentHandling.Skip,
        MaxDepth = 64
    };

    // Alignment: accept standard 64-hex SHA-256 digest values and the dev placeholder used by linked sources.
    // Failure mode: a bad placeholder or digest becomes a plugin load error — keep manifests and builds in sync.
    private static readonly Regex s_sha256HexPattern = new("^[0-9a-fA-F]{64}$", RegexOptions.Compiled);

    // -------------------------------------------------------------------------
    // Loaders
    // -------------------------------------------------------------------------

    /// <summary>Loads and validates a manifest from a <c>plugin.json</c> file.</summary>
    public static PluginManifest? LoadFromDirectory(string pluginDirectory)
    {
        var manifestPath = Path.Combine(pluginDirectory, ManifestFileName);
        // A missing file gives null rather than an exception; a present but invalid file still
        // throws from LoadFromJson.
        return File.Exists(manifestPath)
            ? LoadFromJson(File.ReadAllText(manifestPath))
            : null;
    }

    /// <summary>
    /// Deserializes a <see cref="PluginManifest"/> from a raw JSON string.
    /// </summary>
    /// <param name="json">The JSON content.</param>
    /// <param name="strictTypeCategories">
    /// When <c>true</c>, a manifest that mixes a config kind under a secret category (or vice versa)
    /// is rejected (fatal). When <c>false</c> (default), such a mix is only a warning — it does not
    /// fail the plugin.
    /// </param>
    /// <exception cref="InvalidOperationException">Thrown when the JSON is malformed or a required field is missing.</exception>
    public static PluginManifest LoadFromJson(string json, bool strictTypeCategories = false)
    {
        PluginManifest manifest;
        try
        {
            // A JSON literal "null" deserializes to null and is reported as an
            // InvalidOperationException, matching the malformed-JSON case.
            manifest = JsonSerializer.Deserialize<PluginManifest>(json, s_options)
                       ?? throw new InvalidOperationException("Manifest deserialized to null.");
        }
        catch (JsonException ex)
        {
            throw new InvalidOperationException($"Malformed plugin.json: {ex.Message}", ex);
        }

        // Required-field checks run before the type-category checks, so a manifest missing a name
        // fails on that first.
        Validate(manifest);

        var typeReport = ManifestTypeValidator.Validate(manifest, strictTypeCategories);
        // Only fatal entries throw; in non-strict mode category warnings never stop the load.
        if (typeReport.Fatal.Count > 0)
            throw new InvalidOperationException(
                $"Invalid plugin.json for '{manifest.Name ?? "(unknown)"}': {string.Join(" ", typeReport.Fatal)}");

        return manifest;
    }

    /// <summary>
    /// Attempts to locate and deserialize an embedded <c>.plugin.json</c> resource from
    /// an already-loaded assembly.
    /// </summary>
    /// <param name="assembly">The plugin assembly to probe for an embedded manifest.</param>
    /// <param name="manifest">When this method returns <c>true</c>, the parsed manifest; otherwise <c>null</c>.</param>
    /// <returns><c>true</c> when an embedded manifest was found and parsed; <c>false</c> otherwise.</returns>
    public static bool TryLoadFromAssembly(Assembly assembly, out PluginManifest? manifest)
    {
        ArgumentNullException.ThrowIfNull(assembly);
        manifest = null;

        // The first resource whose name ends in ".plugin.json" wins; if an assembly embeds
        // several, the others are ignored.
        var resourceName = assembly.GetManifestResourceNames()
            .FirstOrDefault(n => n.EndsWith(".plugin.json", StringComparison.OrdinalIgnoreCase));
        if (resourceName is null)
            return false;

        using var stream = assembly.GetManifestResourceStream(resourceName);
        if (stream is null)
            return false;

        using var reader = new StreamReader(stream);
        var json = reader.ReadToEnd();
        // Embedded manifests get no Validate or ManifestTypeValidator pass here and use the looser
        // options, so comments and trailing commas make this throw JsonException.
        manifest = JsonSerializer.Deserialize<PluginManifest>(json, s_embeddedOptions);
        return manifest is not null;
    }

    /// <summary>
    /// Parses the raw <see cref="PluginManifest.Capabilities"/> strings into typed
    /// <see cref="PluginCapability"/> instances.
    /// </summary>
    public static IReadOnlyList<PluginCapability> ParseCapabilities(
        IEnumerable<string> rawCapabilities)
    {
        ArgumentNullException.ThrowIfNull(rawCapabilities);

        // PluginCapability.Parse is applied to every string; whatever it does on a malformed
        // entry, this method does not catch it.
        return rawCapabilities
            .Select(PluginCapability.Parse)
            .ToList();
    }

    // -------------------------------------------------------------------------
    // Validation
    // -------------------------------------------------------------------------

    /// <summary>
    /// Validates a deserialized manifest and throws a descriptive
    /// <see cref="InvalidOperationException"/> if any required field is absent or inconsistent.
    /// </summary>
    private static void Validate(PluginManifest manifest)
    {
        // Errors are collected rather than thrown one by one, so a single exception lists every
        // problem in the manifest.
        var errors = new List<string>();

        if (string.IsNullOrWhiteSpace(manifest.Name))
            errors.Add("'name' is required.");

        if (string.IsNullOrWhiteSpace(manifest.Version))
            errors.Add("'version' is required.");

        if (string.IsNullOrWhiteSpace(manifest.Type))
            errors.Add("'type' is required.");

        if (string.IsNullOrWhiteSpace(manifest.Entrypoint))
        {
            errors.Add("'entrypoint' is required.");
        }
        else
        {
            // Entry-point must be a relative path and must not contain ".." segments
            // so it cannot escape the plugin directory.
            if (Path.IsPathRooted(manifest.Entrypoint))
                errors.Add("'entrypoint' must be a relative path, not an absolute path.");

            // Both separators are split so "a\..\b" and "a/../b" are caught alike; a segment such
            // as "..." is not equal to ".." and passes.
            if (manifest.Entrypoint.Split(['/', '\\']).Any(s => s == ".."))
                errors.Add("'entrypoint' must not contain '..' path traversal segments.");
        }

        if (manifest.Hash is null)
        {
            errors.Add("'hash' is required.");
        }
        else
        {
            // A missing algorithm is reported, but the digest format is only checked when the
            // algorithm is sha256; other algorithms accept any non-blank value.
            if (string.IsNullOrWhiteSpace(manifest.Hash.Algorithm))
                errors.Add("'hash.algorithm' is required.");

            if (string.IsNullOrWhiteSpace(manifest.Hash.Value))
            {
                errors.Add("'hash.value' is required.");
            }
            else if (string.Equals(manifest.Hash.Algorithm, "sha256", StringComparison.OrdinalIgnoreCase))
            {
                // Accept a real 64-hex digest or literal placeholders used by linked project sources and dev tooling.
                if (!string.Equals(manifest.Hash.Value, "placeholder", StringComparison.OrdinalIgnoreCase)
                    && !string.Equals(manifest.Hash.Value, "COMPUTE_AT_BUILD", StringComparison.OrdinalIgnoreCase)
                    && !s_sha256HexPattern.IsMatch(manifest.Hash.Value))
                {
                    errors.Add("'hash.value' must be a valid 64-character hex string for sha256.");
                }
            }
        }

        // 'provides' — trust gate + whitelist. Declaring any provided service
        // requires Elevated or System trust. The manifest must explicitly opt
        // in; without trustLevel: "Elevated" an Isolated (default) plugin
        // declaring 'provides' is rejected.
        // Unknown service names are also fatal — no implicit interpretation.
        var provides = manifest.Provides;
        if (provides is { Count: > 0 })
        {
            // TrustLevel is compared to exactly Elevated or System; any other value, including the
            // default, is rejected when provides is non-empty.
            if (manifest.TrustLevel is not (TrustLevel.Elevated or TrustLevel.System))
            {
                errors.Add(
                    $"'provides' requires trustLevel 'Elevated' or 'System', " +
                    $"but manifest declares '{manifest.TrustLevel}'.");
            }

            foreach (var svc in manifest.Provides)
            {
                // Blank entries are skipped past with continue so they are not also reported as
                // unknown services.
                if (string.IsNullOrWhiteSpace(svc.Service))
                {
                    errors.Add("'provides' entry has an empty or missing 'service' name.");
                    continue;
                }

                if (!AllowedDriverServices.Services.Contains(svc.Service))
                {
                    errors.Add(
                        $"'provides' declares unknown service '{svc.Service}'. " +
                        $"Allowed services: {string.Join(", ", AllowedDriverServices.Services.OrderBy(s => s))}.");
                }
            }
        }

        if (errors.Count > 0)
            throw new InvalidOperationException(
                $"Invalid plugin.json for '{manifest.Name ?? "(unknown)"}': " + string.Join(" ", errors));
    }
}
