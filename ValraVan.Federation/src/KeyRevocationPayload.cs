namespace ValraVan.Federation;

/// <summary>
/// A key-revocation carried inside a record.
/// </summary>
/// <remarks>
/// <para>
/// Carrying the revocation <i>as a record</i> makes it ordinary: it is ordered, replicated and
/// caught up like any other record. Its effect is applied when it is read, so the record's own
/// stored bytes and its hash are unchanged.
/// </para>
/// <para>
/// A revocation carries one signature; there is no quorum to accumulate and nothing to wait for.
/// </para>
/// <para>
/// The body is the signed bytes and the signature - the <i>same</i> pair
/// <see cref="KeyRevocation.SignedBytes"/> / <see cref="KeyRevocation.Signature"/> - under its own
/// discriminator, so a reader that does not know this discriminator cannot be mistaken into
/// treating it as anything else.
/// </para>
/// </remarks>
public sealed record KeyRevocationPayload(KeyRevocation Revocation)
{
    /// <summary>
    /// The first field of the body. TryParse refuses the body when this does not match.
    /// </summary>
    private const string Discriminator = "key-revocation";

    /// <summary>
    /// The longest reason carried.
    /// </summary>
    /// <remarks>
    /// The reason is carried <i>in the body</i>, so without a bound a key's holder could sign a
    /// record of any size.
    /// </remarks>
    public const int MaximumReasonLength = 500;

    /// <summary>Assembles the body.</summary>
    public byte[] ToBytes()
    {
        // The signed bytes travel as a single field, so the reader recovers exactly the bytes that
        // were signed.
        return new CanonicalBytes()
            .Add(Discriminator)
            .Add(Revocation.SignedBytes())
            .Add(Revocation.Signature)
            .ToArray();
    }

    /// <summary>Reads a body, rejecting anything that is not one.</summary>
    public static string? TryParse(ReadOnlySpan<byte> body, out KeyRevocationPayload? payload)
    {
        payload = null;

        var reader = new CanonicalReader(body);

        if (!reader.TryReadString(out var discriminator) || discriminator != Discriminator)
            return "The revocation is not well-formed.";

        // Trailing bytes are refused, so a body has exactly one reading.
        if (!reader.TryReadBytes(out var signedBytes) ||
            !reader.TryReadBytes(out var signature) ||
            !reader.AtEnd)
            return "The revocation is not well-formed.";

        // Decodes the inner bytes in the order KeyRevocation.SignedBytes writes them, including
        // its "revocation" tag.
        var reading = new CanonicalReader(signedBytes);

        if (!reading.TryReadString(out var type) || type != "revocation" ||
            !reading.TryReadString(out var fingerprint) || !reading.TryReadString(out var reason) ||
            !reading.TryReadInstant(out var revokedAt) || !reading.TryReadString(out var signedBy) ||
            !reading.AtEnd)
            return "The revocation is not readable.";

        // Both fingerprints are required. An empty one could never match a signer.
        if (fingerprint.Length == 0 || signedBy.Length == 0)
            return "A revocation names the key it revokes and the key that signed it.";

        // Parsing checks only the shape. The signature is left for KeyRevocation.VerifySignature.
        var revocation = new KeyRevocation(fingerprint, reason, revokedAt, signedBy, signature.ToArray());

        // The reason is bounded here, when reading, because the reason can make a signed body any
        // size.
        var problem = CheckReason(revocation.Reason);
        if (problem is not null)
            return problem;

        payload = new KeyRevocationPayload(revocation);
        return null;
    }

    /// <summary>Confirms a reason may be carried - bounded, and renderable - returning why it may not be.</summary>
    /// <remarks>
    /// The length bound of <see cref="MaximumReasonLength"/>. And renderability by the same computed
    /// rule <see cref="ApprovalRequestPayload.IsRenderable"/> applies to every other word a body
    /// carries - a reason is surfaced beside the key it discredits, so an invisible or opposite-direction
    /// character in it is an attack on whoever is reading.
    /// </remarks>
    public static string? CheckReason(string? reason)
    {
        // A null reason throws rather than being returned as a problem.
        ArgumentNullException.ThrowIfNull(reason);

        // Counts UTF-16 code units, so a character outside the BMP uses two of the 500.
        if (reason.Length > MaximumReasonLength)
            return $"A reason is limited to {MaximumReasonLength} characters.";

        // Uses the same renderability rule as every other word a body carries.
        if (!ApprovalRequestPayload.IsRenderable(reason, out var offending))
            return $"The reason contains U+{offending:X4}, which is not renderable.";

        return null;
    }
}
