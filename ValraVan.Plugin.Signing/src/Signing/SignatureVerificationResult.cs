/*
 * Holds a signature check's status, plus an optional matched key id and detail text that both
 * default to null.
 */
namespace ValraVan.Plugin.Host.Signing;

public sealed record SignatureVerificationResult(
    SignatureVerificationStatus Status,
    string? MatchedKeyId = null,
    string? Detail = null);
