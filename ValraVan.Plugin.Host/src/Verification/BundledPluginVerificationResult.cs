/*
 * Pairs a verification status with its expected and actual strings.
 */
namespace ValraVan.Plugin.Host.Verification;

/// <summary>
/// Record equality compares all three members.
/// </summary>
public sealed record BundledPluginVerificationResult(
    BundledPluginVerificationStatus Status,
    string Expected,
    string Actual);
