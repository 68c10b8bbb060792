using System;
using System.Security.Cryptography;

namespace ValraVan.Federation;

/// <summary>
/// A node's private identity: one ML-DSA-65 signing key and one ML-KEM-768
/// encapsulation key. Dispose to release the key material.
/// </summary>
public sealed class IdentityKeyPair : IDisposable
{
    private readonly MLDsa _signing;
    private readonly MLKem _kem;

    private IdentityKeyPair(MLDsa signing, MLKem kem, int generation, DateTimeOffset createdAt)
    {
        _signing = signing;
        _kem = kem;
        Generation = generation;
        CreatedAt = createdAt;
    }

    public int Generation { get; }
    public DateTimeOffset CreatedAt { get; }

    /// <summary>The fingerprint that will appear in the published identity record.</summary>
    public string Fingerprint
        => KeyFingerprint.Of(FederationAlgorithms.Signature, _signing.ExportMLDsaPublicKey());

    /// <summary>
    /// A freshly created identity always starts at generation 0. Only Rotate advances the count, by
    /// one each time, for example from 3 to 4.
    /// </summary>
    public static IdentityKeyPair Create(DateTimeOffset createdAt)
        => new(
            MLDsa.GenerateKey(MLDsaAlgorithm.MLDsa65),
            MLKem.GenerateKey(MLKemAlgorithm.MLKem768),
            generation: 0,
            createdAt);

    /// <summary>Restores an identity from its exported seeds.</summary>
    public static IdentityKeyPair Import(ReadOnlySpan<byte> signingSeed, ReadOnlySpan<byte> kemSeed,
                                         int generation, DateTimeOffset createdAt)
    {
        var signing = MLDsa.ImportMLDsaPrivateSeed(MLDsaAlgorithm.MLDsa65, signingSeed);
        // If the KEM seed fails to import, the signing key already created would leak. The catch
        // disposes it and rethrows the original exception.
        try
        {
            var kem = MLKem.ImportPrivateSeed(MLKemAlgorithm.MLKem768, kemSeed);
            return new IdentityKeyPair(signing, kem, generation, createdAt);
        }
        catch
        {
            signing.Dispose();
            throw;
        }
    }

    /// <summary>The seeds to persist for later <see cref="Import"/>.</summary>
    public (byte[] SigningSeed, byte[] KemSeed) ExportSeeds()
        => (_signing.ExportMLDsaPrivateSeed(), _kem.ExportPrivateSeed());

    /// <summary>Signs <paramref name="data"/> in the federation context.</summary>
    public byte[] Sign(byte[] data)
    {
        // Null is rejected here with an exception, whereas verification reports false for null
        // input.
        ArgumentNullException.ThrowIfNull(data);
        return _signing.SignData(data, FederationAlgorithms.Context);
    }

    /// <summary>Signs <paramref name="data"/> in an explicit context.</summary>
    public byte[] Sign(byte[] data, byte[] context)
    {
        ArgumentNullException.ThrowIfNull(data);
        ArgumentNullException.ThrowIfNull(context);
        return _signing.SignData(data, context);
    }

    /// <summary>Opens a KEM ciphertext addressed to this identity.</summary>
    public byte[] Decapsulate(byte[] ciphertext)
    {
        ArgumentNullException.ThrowIfNull(ciphertext);
        return _kem.Decapsulate(ciphertext);
    }

    /// <summary>
    /// Builds this identity's signed public record.
    /// </summary>
    /// <param name="predecessor">
    /// When rotating, the previous generation's key pair. The record carries the
    /// predecessor's signature so the link can be followed.
    /// </param>
    public FederationIdentity Publish(IdentityKeyPair? predecessor = null)
    {
        // PredecessorFingerprint is set before signing, so the self-signature and the
        // predecessor's signature both commit to which key vouches for this one.
        var unsigned = new FederationIdentity(
            Generation: Generation,
            SignatureAlgorithm: FederationAlgorithms.Signature,
            SignaturePublicKey: _signing.ExportMLDsaPublicKey(),
            KemAlgorithm: FederationAlgorithms.Kem,
            KemPublicKey: _kem.ExportEncapsulationKey(),
            CreatedAt: CreatedAt,
            PredecessorFingerprint: predecessor?.Fingerprint,
            SelfSignature: Array.Empty<byte>(),
            PredecessorSignature: null);

        // Both signatures cover the same bytes, taken while SelfSignature is still empty, so
        // verifiers can rebuild those bytes from the published record without the signatures
        // themselves.
        var signedBytes = unsigned.SignedBytes();
        return unsigned with
        {
            SelfSignature = Sign(signedBytes),
            PredecessorSignature = predecessor?.Sign(signedBytes),
        };
    }

    /// <summary>
    /// Creates the next generation's identity. The caller must publish it with
    /// <see cref="Publish"/>, passing <c>this</c> as the predecessor so peers can
    /// follow the rotation.
    /// </summary>
    public IdentityKeyPair Rotate(DateTimeOffset createdAt)
        => new(
            MLDsa.GenerateKey(MLDsaAlgorithm.MLDsa65),
            MLKem.GenerateKey(MLKemAlgorithm.MLKem768),
            generation: Generation + 1,
            createdAt);

    /// <summary>
    /// Disposing releases both keys. The instance must not be used to sign, decapsulate, publish or
    /// export afterwards.
    /// </summary>
    public void Dispose()
    {
        _signing.Dispose();
        _kem.Dispose();
    }
}
