namespace ValraVan.Federation;

/// <summary>
/// An identity record carried inside a record, announcing that the author's key has been
/// replaced.
/// </summary>
/// <remarks>
/// <para>
/// Every node that held the predecessor then holds the successor, because replication carries
/// this body like any other.
/// </para>
/// <para>
/// The body is the same shape as a <see cref="FederationIdentity"/> record, under its own
/// discriminator, so a reader that does not recognise the discriminator does not reach for the
/// identity framing.
/// </para>
/// </remarks>
public sealed record IdentityRotationPayload(FederationIdentity Identity)
{
    /// <summary>
    /// The first field of the body, and different from the identity record's own framing, so a
    /// reader that does not know this value stops before it parses any identity.
    /// </summary>
    private const string Discriminator = "identity-rotation";

    /// <summary>Assembles the body.</summary>
    public byte[] ToBytes()
    {
        // The fields go in the order TryParse reads them. A missing predecessor signature is
        // written as an empty field, and TryParse refuses an empty one.
        return new CanonicalBytes()
            .Add(Discriminator)
            .Add(Identity.SignedBytes())
            .Add(Identity.SelfSignature)
            .Add(Identity.PredecessorSignature ?? [])
            .ToArray();
    }

    /// <summary>Reads a body, rejecting anything that is not one.</summary>
    /// <remarks>
    /// A rotation that does not carry its predecessor's signature is refused: without this check
    /// an ordinary identity would be recognised as a rotation.
    /// </remarks>
    public static string? TryParse(ReadOnlySpan<byte> body, out IdentityRotationPayload? payload)
    {
        payload = null;

        var reader = new CanonicalReader(body);

        if (!reader.TryReadString(out var discriminator) || discriminator != Discriminator)
            return "The rotation is not well-formed.";

        // Trailing bytes are refused, so a body has exactly one reading.
        if (!reader.TryReadBytes(out var signedBytes) ||
            !reader.TryReadBytes(out var selfSignature) ||
            !reader.TryReadBytes(out var predecessorSignature) ||
            !reader.AtEnd)
            return "The rotation is not well-formed.";

        // Only the signed bytes and the self-signature go into the identity parse. The predecessor
        // signature is attached afterwards.
        if (!FederationIdentity.TryParse(signedBytes, selfSignature.ToArray(), out var identity))
            return "The rotation does not carry a readable identity.";

        if (predecessorSignature.Length == 0)
            return "A rotation carries the signature of the generation before it.";

        identity = identity! with { PredecessorSignature = predecessorSignature.ToArray() };

        // Generation zero is refused even when a predecessor signature is present.
        if (identity.Generation == 0)
            return "A first generation is not a rotation.";

        payload = new IdentityRotationPayload(identity);
        return null;
    }
}
