namespace ValraVan.Federation;

/// <summary>
/// A standing declaration that a key should no longer verify.
/// </summary>
/// <remarks>
/// <para>
/// A revocation is a different shape from an <see cref="ApprovalRequest"/>, not a degenerate one.
/// An approval carries two signatures because a role change takes the authority of two keys.
/// <i>Discarding</i> authority takes one key, and it has no quorum question to hold it open
/// until it resolves.
/// </para>
/// <para>
/// A revocation is carried on the network's record by <see cref="KeyRevocationPayload"/>.
/// </para>
/// </remarks>
public sealed record KeyRevocation(
    string Fingerprint,
    string? Reason,
    DateTimeOffset RevokedAt,
    string SignedByFingerprint,
    byte[] Signature)
{
    /// <summary>True when the key is revoking <i>itself</i>.</summary>
    public bool IsSelfRevocation => KeyFingerprint.Equal(Fingerprint, SignedByFingerprint);

    /// <inheritdoc />
    public bool Equals(KeyRevocation? other)
        => other is not null
        && SignedBytes().AsSpan().SequenceEqual(other.SignedBytes())
        && Signature.AsSpan().SequenceEqual(other.Signature);

    /// <inheritdoc />
    public override int GetHashCode()
    {
        // Hashes the same bytes Equals compares, so equal revocations hash alike. A record's
        // default equality would compare the arrays by reference.
        var hash = new HashCode();
        hash.AddBytes(SignedBytes());
        hash.AddBytes(Signature);
        return hash.ToHashCode();
    }

    /// <summary>The bytes that are signed.</summary>
    public byte[] SignedBytes()
    {
        // The field order is the same as KeyRevocationPayload.TryParse reads back. Any change
        // alters the signed bytes, so existing signatures stop verifying.
        return new CanonicalBytes()
            .Add("revocation")
            .Add(Fingerprint)
            .Add(Reason)
            .Add(RevokedAt)
            .Add(SignedByFingerprint)
            .ToArray();
    }

    /// <summary>Makes a revocation signed by the given key.</summary>
    public static KeyRevocation Sign(
        IdentityKeyPair key,
        string fingerprint,
        string? reason,
        DateTimeOffset revokedAt)
    {
        ArgumentNullException.ThrowIfNull(key);

        // The signature is not part of the signed bytes, so the empty placeholder gives the same
        // bytes the final record has.
        var provisional = new KeyRevocation(fingerprint, reason, revokedAt, key.Fingerprint, []);

        return provisional with { Signature = key.Sign(provisional.SignedBytes()) };
    }

    /// <summary>
    /// Confirms the signature names the right signer, and returns the reason when it does not match.
    /// </summary>
    public string? VerifySignature(FederationIdentity signer)
    {
        ArgumentNullException.ThrowIfNull(signer);

        // A key that is not the named signer is refused before any signature work is done.
        if (!KeyFingerprint.Equal(signer.Fingerprint, SignedByFingerprint))
            return "The identity supplied is not the one that signed this revocation.";

        if (!FederationSignature.Verify(signer.SignaturePublicKey, SignedBytes(), Signature))
            return "The revocation is not signed by the key it names as its signer.";

        return null;
    }
}
