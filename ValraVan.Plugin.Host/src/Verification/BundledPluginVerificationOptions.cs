namespace ValraVan.Plugin.Host.Verification;

/// <summary>
/// User-facing knobs for compile-time bundled-plugin verification.
/// The plugin-hashes.json file is written by the build stage
/// (<c>scripts/generate-plugin-hashes.sh</c>) and lists the expected SHA-256 of
/// every bundled-plugin DLL.
/// </summary>
public sealed class BundledPluginVerificationOptions
{
    /// <summary>
    /// Path to the manifest emitted by the build stage. Override for tests or custom layouts.
    /// </summary>
    public string ManifestPath { get; set; } = "/app/plugin-hashes.json";

    /// <summary>
    /// How hash verification results are applied when registering plugins.
    /// </summary>
    public BundledPluginVerificationMode Mode { get; set; } = BundledPluginVerificationMode.Warn;
}
