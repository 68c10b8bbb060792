using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace ValraVan.Plugin.Host.Verification;

/// <summary>
/// Singleton compile-time hash registry for bundled plugins. Loads the
/// <c>plugin-hashes.json</c> manifest at construction (built by the build
/// stage — see scripts/generate-plugin-hashes.sh)
/// and exposes per-assembly verification against on-disk DLLs.
///
/// The compile-time hash manifest detects *any* on-disk modification after
/// the image was built — including a re-sign, because you can't fake a hash
/// unilaterally without re-running the pipeline that produced the shipped image.
///
/// Logging policy:
///   Mismatch    — Error log + refuse to load in Enforce; Warning log + load in Warn
///   Match       — Debug log only
///   NotInManifest — Warning (plugin shipped without a manifest entry —
///                   either a stale build artifact or a runtime-added DLL)
///   Skipped     — No log (verification disabled by config)
/// </summary>
public sealed class BundledPluginHashRegistry
{
    /// <summary>
    /// Keys compare case-insensitively and values are lowercased at load, so lookups and hex
    /// comparison ignore case.
    /// </summary>
    private readonly Dictionary<string, string> _expected;
    private readonly BundledPluginVerificationOptions _options;
    private readonly ILogger<BundledPluginHashRegistry> _logger;

    public BundledPluginVerificationMode Mode => _options.Mode;
    public int ManifestEntryCount => _expected.Count;
    /// <summary>
    /// An empty manifest counts as not loaded, whether the file was absent, malformed or simply had
    /// no string entries.
    /// </summary>
    public bool ManifestLoaded => _expected.Count > 0;

    /// <summary>
    /// Hash every manifest entry against any matching DLL found in any of the
    /// provided search directories. Entries with no DLL in any existing directory
    /// are reported as <see cref="BundledPluginVerificationStatus.AssemblyMissing"/>.
    ///
    /// Returns one tuple per expected entry. Order is the manifest's enumeration
    /// order. Hashing errors become <see cref="BundledPluginVerificationStatus.HashError"/>.
    /// </summary>
    public IReadOnlyList<(string AssemblyName, BundledPluginVerificationResult Result)> AuditAllManifestEntries(
        IEnumerable<string> searchDirectories)
    {
        // Nonexistent directories are dropped up front; the first directory that holds the DLL
        // wins, so search order sets precedence.
        var dirs = searchDirectories.Where(Directory.Exists).ToArray();
        var results = new List<(string, BundledPluginVerificationResult)>(_expected.Count);

        foreach (var (assemblyName, _) in _expected)
        {
            string? foundPath = null;
            foreach (var dir in dirs)
            {
                var candidate = Path.Combine(dir, assemblyName + ".dll");
                if (File.Exists(candidate)) { foundPath = candidate; break; }
            }

            // Verify still applies Mode, so with Mode=Off a found DLL reports Skipped while a
            // missing one reports AssemblyMissing.
            var r = foundPath is not null
                ? Verify(assemblyName, foundPath)
                : new BundledPluginVerificationResult(
                    BundledPluginVerificationStatus.AssemblyMissing,
                    _expected[assemblyName],
                    null);

            results.Add((assemblyName, r));
        }

        return results;
    }

    public BundledPluginHashRegistry(
        IOptions<BundledPluginVerificationOptions> options,
        ILogger<BundledPluginHashRegistry> logger)
    {
        _options = options.Value;
        _logger = logger;
        // The manifest is read once here; edits to the file after construction are not seen by
        // this instance.
        _expected = LoadManifest(_options.ManifestPath, logger);
    }

    /// <summary>
    /// Verify that on-disk bytes at <paramref name="assemblyPath"/> match the
    /// compile-time hash recorded for <paramref name="assemblyName"/>.
    /// Returns Skipped when verification is off and NotInManifest when the
    /// assembly has no manifest entry; Mode policy is applied separately.
    /// </summary>
    public BundledPluginVerificationResult Verify(string assemblyName, string assemblyPath)
    {
        // Off short-circuits before any lookup or file access, so no hashing cost and no status
        // other than Skipped.
        if (_options.Mode == BundledPluginVerificationMode.Off)
            return new BundledPluginVerificationResult(
                BundledPluginVerificationStatus.Skipped, null, null);

        if (!_expected.TryGetValue(assemblyName, out var expected))
            return new BundledPluginVerificationResult(
                BundledPluginVerificationStatus.NotInManifest, null, null);

        // Checked separately so a missing file yields AssemblyMissing with the expected hash
        // rather than a HashError.
        if (!File.Exists(assemblyPath))
            return new BundledPluginVerificationResult(
                BundledPluginVerificationStatus.AssemblyMissing, expected, null);

        string actual;
        try
        {
            actual = ComputeSha256Hex(assemblyPath);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to hash plugin assembly {Path}", assemblyPath);
            return new BundledPluginVerificationResult(
                BundledPluginVerificationStatus.HashError, expected, null);
        }

        // Both sides are lowercase hex already; the case-insensitive compare is a second guard on
        // that.
        var status = string.Equals(actual, expected, StringComparison.OrdinalIgnoreCase)
            ? BundledPluginVerificationStatus.Match
            : BundledPluginVerificationStatus.Mismatch;

        return new BundledPluginVerificationResult(status, expected, actual);
    }

    /// <summary>
    /// Apply Mode policy to a verification result and return whether the
    /// loader should register the plugin. Logs every non-skipped outcome
    /// at the appropriate level.
    /// </summary>
    public bool ShouldRegister(string assemblyName, string assemblyPath, string pluginDisplayName)
    {
        // Verify does not log outcomes; all logging and the register decision happen in
        // ApplyPolicy.
        var result = Verify(assemblyName, assemblyPath);
        return ApplyPolicy(result, assemblyName, pluginDisplayName);
    }

    private bool ApplyPolicy(BundledPluginVerificationResult result, string assemblyName, string pluginDisplayName)
    {
        switch (result.Status)
        {
            case BundledPluginVerificationStatus.Skipped:
                return true;

            case BundledPluginVerificationStatus.Match:
                _logger.LogDebug(
                    "Bundled plugin {Assembly} ({DisplayName}): hash matches manifest",
                    assemblyName, pluginDisplayName);
                return true;

            // Unlisted assemblies always register, even under Enforce; only a listed entry can be
            // refused.
            case BundledPluginVerificationStatus.NotInManifest:
                _logger.LogWarning(
                    "Bundled plugin {Assembly} ({DisplayName}): no entry in plugin-hashes.json — " +
                    "skipping verification. Add to the manifest by rerunning the build, or set " +
                    "Plugins:Verification:BundledHashes:Mode=Off if intentional.",
                    assemblyName, pluginDisplayName);
                return true;

            case BundledPluginVerificationStatus.Mismatch:
                // Only Enforce refuses; Warn logs and loads the substituted DLL.
                if (_options.Mode == BundledPluginVerificationMode.Enforce)
                {
                    _logger.LogError(
                        "Bundled plugin {Assembly} ({DisplayName}): HASH MISMATCH — refusing to register (Mode=Enforce). " +
                        "expected={Expected} actual={Actual}",
                        assemblyName, pluginDisplayName, result.Expected, result.Actual);
                    return false;
                }
                _logger.LogWarning(
                    "Bundled plugin {Assembly} ({DisplayName}): hash mismatch — DLL was substituted " +
                    "after image build. expected={Expected} actual={Actual}. Registering anyway (Mode=Warn); " +
                    "set Plugins:Verification:BundledHashes:Mode=Enforce to refuse.",
                    assemblyName, pluginDisplayName, result.Expected, result.Actual);
                return true;

            // AssemblyMissing is the other refusal case under Enforce, since nothing could be
            // checked.
            case BundledPluginVerificationStatus.AssemblyMissing:
                _logger.LogError(
                    "Bundled plugin {Assembly} ({DisplayName}): assembly file not found at expected location. " +
                    "Cannot verify hash.",
                    assemblyName, pluginDisplayName);
                return _options.Mode != BundledPluginVerificationMode.Enforce;

            // A hash failure registers in every mode, including Enforce.
            case BundledPluginVerificationStatus.HashError:
                _logger.LogWarning(
                    "Bundled plugin {Assembly} ({DisplayName}): could not compute hash; registering anyway.",
                    assemblyName, pluginDisplayName);
                return true;

            // Any status added later defaults to registering.
            default:
                return true;
        }
    }

    /// <summary>
    /// Never throws: every failure path returns an empty case-insensitive dictionary, leaving each
    /// plugin NotInManifest.
    /// </summary>
    private static Dictionary<string, string> LoadManifest(string manifestPath, ILogger logger)
    {
        if (!File.Exists(manifestPath))
        {
            logger.LogWarning(
                "Bundled plugin hash manifest not found at {Path} — verification will report all plugins as NotInManifest. " +
                "Generate via scripts/generate-plugin-hashes.sh in the Dockerfile build stage.",
                manifestPath);
            return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        }

        try
        {
            using var stream = File.OpenRead(manifestPath);
            using var doc = JsonDocument.Parse(stream);
            if (!doc.RootElement.TryGetProperty("plugins", out var pluginsEl) ||
                pluginsEl.ValueKind != JsonValueKind.Object)
            {
                logger.LogError(
                    "Bundled plugin hash manifest at {Path}: missing or malformed `plugins` field",
                    manifestPath);
                return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            }

            var dict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var kv in pluginsEl.EnumerateObject())
            {
                // Non-string values are silently skipped, so such entries behave as if absent.
                if (kv.Value.ValueKind != JsonValueKind.String) continue;
                dict[kv.Name] = kv.Value.GetString()!.ToLowerInvariant();
            }
            logger.LogInformation(
                "Bundled plugin hash manifest loaded from {Path}: {Count} entries",
                manifestPath, dict.Count);
            return dict;
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to parse bundled plugin hash manifest at {Path}", manifestPath);
            return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        }
    }

    private static string ComputeSha256Hex(string filePath)
    {
        // Hashes the whole file as streamed bytes; 32 hash bytes become 64 lowercase hex
        // characters.
        using var stream = File.OpenRead(filePath);
        using var sha = SHA256.Create();
        var hash = sha.ComputeHash(stream);
        return Convert.ToHexString(hash).ToLowerInvariant();
    }
}
