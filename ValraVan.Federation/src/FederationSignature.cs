using System;
using System.Security.Cryptography;

namespace ValraVan.Federation;

/// <summary>
/// Federation signature verification. Separated from <see cref="IdentityKeyPair"/>
/// so code that only verifies never holds a signing key.
/// </summary>
public static class FederationSignature
{
    /// <summary>
    /// Verifies an ML-DSA-65 signature over <paramref name="data"/> in the federation
    /// context. Any malformed input yields <see langword="false"/> rather than an
    /// exception, so attacker-controlled bytes can never throw through this API.
    /// </summary>
    public static bool Verify(byte[] publicKey, byte[] data, byte[] signature)
        => Verify(publicKey, data, signature, FederationAlgorithms.Context);

    public static bool Verify(byte[] publicKey, byte[] data, byte[] signature, byte[] context)
    {
        // Null arguments return false instead of throwing, so callers only need to handle a true
        // or false result.
        if (publicKey is null || data is null || signature is null || context is null)
        {
            return false;
        }

        try
        {
            // The key type is pinned to ML-DSA-65. A public key for another parameter set fails to
            // import and never verifies here.
            using var key = MLDsa.ImportMLDsaPublicKey(MLDsaAlgorithm.MLDsa65, publicKey);
            // The context must match the one used when signing. Otherwise a valid signature still
            // returns false.
            return key.VerifyData(data, signature, context);
        }
        catch (ArgumentException)
        {
            return false;
        }
    }
}
