using ValraVan.Plugin.Abstractions.Manifest;

namespace ValraVan.Plugin.Host.Signing;

/// <summary>
/// Verifies the publisher signature over a plugin manifest's security-relevant
/// fields (name, version, hash, capabilities, trustLevel). The signature must
/// chain to a key explicitly configured as trusted in the loader's
/// <see cref="PluginSigningOptions"/>; no embedded certificate or path-of-trust
/// resolution happens at runtime.
/// </summary>
public interface IPluginSignatureVerifier
{
    /// <summary>
    /// Verifies the signature on the given manifest.
    /// </summary>
    /// <param name="manifest">Manifest to verify; <see cref="PluginManifest.Signature"/> must be present.</param>
    /// <returns>
    /// <see cref="SignatureVerificationResult.IsValid"/> true if the signature
    /// verifies against any trusted key; otherwise false with a
    /// <see cref="SignatureVerificationResult.Reason"/> describing the failure.
    /// </returns>
    SignatureVerificationResult Verify(PluginManifest manifest);

    /// <summary>
    /// True when plugins without a valid signature by a trusted key must be
    /// rejected. Used by the loader to decide whether missing signatures should be
    /// a hard block or a soft warning.
    /// </summary>
    bool RequireSignature { get; }
}

/// <summary>Result of a signature verification attempt.</summary>
public enum SignatureVerificationStatus
{
    /// <summary>Signature is present and verifies against a trusted key.</summary>
    Valid = 0,

    /// <summary>Manifest carried no signature.</summary>
    Missing = 1,

    /// <summary>Signature present but does not verify against any trusted key.</summary>
    InvalidSignature = 2,

    /// <summary>No trusted keys are configured — signature verification is disabled.</summary>
    NoTrustedKeys = 3,

    /// <summary>Verification could not be performed (e.g. the signature is not valid base64).</summary>
    VerifierError = 4,
}
