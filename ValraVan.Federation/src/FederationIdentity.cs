using System;

namespace ValraVan.Federation;

/// <summary>
/// What an organization says about itself: its public keys, and what vouches
/// for them.
///
/// <para>
/// That record is sealed in two ways rather than one.
/// </para>
///
/// <list type="bullet">
/// <item>
/// <description>
/// <b>Self-sealed.</b> The holder of the private key signed these bytes, so
/// that nobody can put its name on a public key it never held.
/// </description>
/// </item>
/// <item>
/// <description>
/// <b>Predecessor-sealed.</b> After a rotation, the key it replaced signed
/// them too, and <see cref="PredecessorFingerprint"/> names that key.
/// </description>
/// </item>
/// </list>
/// </summary>
public sealed record FederationIdentity(
    int Generation,
    string SignatureAlgorithm,
    byte[] SignaturePublicKey,
    string KemAlgorithm,
    byte[] KemPublicKey,
    DateTimeOffset CreatedAt,
    string? PredecessorFingerprint,
    byte[] SelfSignature,
    byte[]? PredecessorSignature)
{
    /// <summary>
    /// Fingerprint of the signature public key.
    ///
    /// <para>
    /// Short enough to read out and to be pinned in advance, and specific to
    /// one key: a fingerprint copied from one organization's identity cannot
    /// fill in another's.
    /// </para>
    /// </summary>
    public string Fingerprint => KeyFingerprint.Of(SignatureAlgorithm, SignaturePublicKey);

    /// <summary>Fingerprint of the key a message is sealed to.</summary>
    public string KemFingerprint => KeyFingerprint.Of(KemAlgorithm, KemPublicKey);

    /// <summary>
    /// Unlike an envelope, an identity carries its signatures, so equality needs both of them as
    /// well as the signed bytes.
    /// </summary>
    public bool Equals(FederationIdentity? other)
        => other is not null
           && SignedBytes().AsSpan().SequenceEqual(other.SignedBytes())
           && SelfSignature.AsSpan().SequenceEqual(other.SelfSignature)
           && SameSignature(PredecessorSignature, other.PredecessorSignature);

    /// <summary>
    /// A null predecessor signature hashes like an empty one, but Equals still tells them apart.
    /// </summary>
    public override int GetHashCode()
    {
        var hash = new HashCode();
        hash.AddBytes(SignedBytes());
        hash.AddBytes(SelfSignature);
        hash.AddBytes(PredecessorSignature ?? []);
        return hash.ToHashCode();
    }

    private static bool SameSignature(byte[]? left, byte[]? right)
        => left is null ? right is null : right is not null && left.AsSpan().SequenceEqual(right);

    /// <summary>What both signatures cover, so that the second cannot launder the first.</summary>
    public byte[] SignedBytes() => new CanonicalBytes()
        .Add("identity")
        .Add(Generation)
        .Add(SignatureAlgorithm)
        .Add(SignaturePublicKey)
        .Add(KemAlgorithm)
        .Add(KemPublicKey)
        .Add(CreatedAt)
        .Add(PredecessorFingerprint)
        .ToArray();

    /// <summary>
    /// Reads the signed bytes back out, so that a verifier works from what was
    /// signed rather than from a record something built beside it.
    ///
    /// <para>
    /// It reads only the signed bytes and never checks the signature, so
    /// nothing read back out can change what is trusted.
    /// </para>
    /// </summary>
    public static bool TryParse(ReadOnlySpan<byte> signedBytes, byte[] selfSignature, out FederationIdentity? identity)
    {
        identity = null;
        var reader = new CanonicalReader(signedBytes);

        if (!reader.TryReadString(out var name) || name != "identity")
            return false;
        // A negative generation is refused, so a first generation is always 0.
        if (!reader.TryReadInt64(out var generation) || generation is < 0 or > int.MaxValue)
            return false;
        // Must read in the order SignedBytes writes. Anything after the last field fails the
        // parse.
        if (!reader.TryReadString(out var signatureAlgorithm)
            || !reader.TryReadBytes(out var signaturePublicKey)
            || !reader.TryReadString(out var kemAlgorithm)
            || !reader.TryReadBytes(out var kemPublicKey)
            || !reader.TryReadInstant(out var createdAt)
            || !reader.TryReadNullableString(out var predecessor)
            || !reader.AtEnd)
            return false;

        // A predecessor's signature is not among these bytes, so it cannot be
        // recovered here and is never claimed to have been.
        identity = new FederationIdentity(
            (int)generation, signatureAlgorithm, signaturePublicKey.ToArray(),
            kemAlgorithm, kemPublicKey.ToArray(), createdAt, predecessor,
            selfSignature, null);
        return true;
    }

    /// <summary>
    /// Whether this file is genuine, and what it replaced.
    ///
    /// <para>
    /// Self-inconsistency is reported first, even when the predecessor is
    /// missing, because those are different problems with different remedies:
    /// a file that signs for a key it does not describe is an attempted
    /// forgery, and asking anyone for anything would be the wrong response to it.
    /// </para>
    /// </summary>
    public string? Verify(FederationIdentity? predecessor)
    {
        // Null means genuine. Any other value is the reason it is not.
        var self = VerifySelf();
        if (self is not null)
            return self;

        // The same bytes the self signature covered are the ones the predecessor must have signed.
        byte[] signed = SignedBytes();

        if (Generation == 0)
        {
            // A first generation must carry neither the name nor the signature of a predecessor.
            if (PredecessorFingerprint is not null || PredecessorSignature is not null)
                return "A first generation cannot name a predecessor.";
            return null;
        }

        // A later generation needs both. Either one alone is refused.
        if (PredecessorFingerprint is null || PredecessorSignature is null)
            return "A rotated identity must name and be signed by the generation before it.";

        if (predecessor is null)
            return "The generation before this one is needed to check it, and was not supplied.";

        if (!KeyFingerprint.Equal(predecessor.Fingerprint, PredecessorFingerprint))
            return "The identity supplied as the predecessor is not the one this names.";

        // Generation must be exactly one more than its predecessor's, so a generation 3 is checked
        // only against a generation 2.
        if (predecessor.Generation != Generation - 1)
            return $"Generation {Generation} does not follow generation {predecessor.Generation}.";

        if (!FederationSignature.Verify(
                predecessor.SignaturePublicKey, signed, PredecessorSignature))
            return "The generation before this one did not sign it.";

        return null;
    }

    /// <summary>
    /// The half of a check that needs nothing from outside: whether the
    /// algorithms are supported and the key signed the bytes that name it.
    /// </summary>
    public string? VerifySelf()
    {
        // These are exact, case-sensitive ordinal comparisons, so any other spelling is
        // unsupported.
        if (SignatureAlgorithm != "ML-DSA-65")
            return "Unsupported signature algorithm '" + SignatureAlgorithm + "'.";
        if (KemAlgorithm != "ML-KEM-768")
            return "Unsupported key-encapsulation algorithm '" + KemAlgorithm + "'.";

        if (!FederationSignature.Verify(
                SignaturePublicKey, SignedBytes(), SelfSignature))
            return "The identity is not signed by the key it names.";

        return null;
    }
}
