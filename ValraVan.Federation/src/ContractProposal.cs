namespace ValraVan.Federation;

/// <summary>
/// One host asking another to agree a contract with it: who the proposing key is,
/// what it calls itself, and the contract that it has already signed one half of.
///
/// <para>This is <see cref="ContractAcceptance"/> turned around. An acceptance is
/// a counterparty signing the other half of a contract that already exists; a
/// proposal is somebody signing the first half and asking for the rest. Everything
/// else — the reply, the name, the hope that the sender names its operator — is
/// the same, and is deliberately the same, so that none of it needs a second place
/// to be wrong.</para>
///
/// <para>The thing this message must do is carry the proposing party's
/// <em>key</em>. A half-signed contract names its parties only by fingerprint, and
/// a key cannot be recovered from its fingerprint, so without the key an operator
/// who had never dealt with a host could not check the proposal at all.</para>
/// </summary>
public sealed record ContractProposal(
    FederationIdentity Identity,
    string ClaimedName,
    string Note,
    FederationContract Contract)
{
    /// <summary>
    /// The longest name or note this will carry. Both are only ever a convenience
    /// and say nothing about the limits, but both are rendered, so both are
    /// bounded like every other text field that reaches the screen.
    /// </summary>
    public const int MaximumTextLength = 512;

    /// <summary>
    /// The bytes sent: the message kind, the identity, the name, the note and the
    /// contract with its signatures. The sender's own signature travels with the
    /// contract and is what <see cref="Verify"/> checks against the key this
    /// message leads with; the name and the note are not signed by anybody and are
    /// never trusted as who a host is, exactly as on an acceptance.
    /// </summary>
    public byte[] ToBytes() =>
        new CanonicalBytes()
            .Add("contract-proposal")
            .Add(Identity.SignedBytes())
            .Add(Identity.SelfSignature)
            .Add(ClaimedName)
            .Add(Note)
            .Add(Contract.SignedBytes())
            .AddNullable(Contract.SignatureA)
            .AddNullable(Contract.SignatureB)
            .ToArray();

    /// <summary>
    /// Reads a proposal. Returns <c>null</c> when one was read, otherwise the
    /// reason it could not be — which is not a verdict that the proposal is wrong,
    /// only that there is no parseable proposal at all.
    /// </summary>
    public static string? TryParse(ReadOnlySpan<byte> body, out ContractProposal? proposal)
    {
        // Cleared first so that every refusal below leaves the out value null.
        proposal = null;
        CanonicalReader reader = new(body);
        // Read in the order ToBytes writes, with the note between the name and the contract; AtEnd
        // refuses trailing bytes.
        if (!reader.TryReadString(out string? kind)
            || kind != "contract-proposal"
            || !reader.TryReadBytes(out ReadOnlySpan<byte> identity)
            || !reader.TryReadBytes(out ReadOnlySpan<byte> selfSignature)
            || !reader.TryReadString(out string? claimedName)
            || !reader.TryReadString(out string? note)
            || !reader.TryReadBytes(out ReadOnlySpan<byte> contractBytes)
            || !reader.TryReadNullableBytes(out ReadOnlySpan<byte> signatureA, out bool isNullA)
            || !reader.TryReadNullableBytes(out ReadOnlySpan<byte> signatureB, out bool isNullB)
            || !reader.AtEnd)
        {
            return "The proposal could not be read.";
        }

        // One shared limit and one message for both fields; lengths are UTF-16 code units, not
        // characters as displayed.
        if (claimedName.Length > MaximumTextLength || note.Length > MaximumTextLength)
        {
            return $"A proposal's name and note are limited to {MaximumTextLength} characters.";
        }

        // ClaimedName is rendered, and on the one client host that has not come
        // through the envelope's RequireText. Refusing here brings a proposal to
        // the same standard a bundle, an acceptance or an offer arrive at, rather
        // than catching it only at a caller that might one day forget to.
        if (!ApprovalRequestPayload.IsRenderable(claimedName, out int concealed))
        {
            // The first code point that failed, as at least four hex digits: 0x200B is shown as
            // "U+200B".
            return $"The name contains U+{concealed:X4}, which is not renderable.";
        }

        if (!ApprovalRequestPayload.IsRenderable(note, out int noteConcealed))
        {
            return $"The note contains U+{noteConcealed:X4}, which is not renderable.";
        }

        // The text checks come first, so a proposal with an unrenderable name is refused before
        // any key material is parsed.
        if (!FederationIdentity.TryParse(identity, selfSignature.ToArray(), out FederationIdentity? read))
        {
            return "The proposal does not carry a readable identity.";
        }

        if (!FederationContract.TryParse(
            contractBytes,
            isNullA ? null : signatureA.ToArray(),
            isNullB ? null : signatureB.ToArray(),
            out FederationContract? contract))
        {
            return "The proposal does not carry a readable contract.";
        }

        proposal = new ContractProposal(read, claimedName, note, contract);
        return null;
    }

    /// <summary>
    /// Checks a proposal against what the host already knows: that the identity is
    /// usable and is the key that sent it, that the sender is one of the parties to
    /// the contract and <paramref name="to"/> is named by it too, and that the
    /// sender's half of the contract is signed by that same key.
    /// </summary>
    /// <remarks>
    /// Like <see cref="ContractAcceptance.Verify"/> this cannot run before the
    /// envelope's signature has been checked against a key the host already trusts:
    /// the identity inside the body is being checked here, against the envelope key,
    /// and until that agrees there is no reason to believe the rest of it. The one
    /// thing it does not do is require the <b>other</b> party's signature —
    /// <see cref="FederationContract.Verify"/> insists on both halves, and a
    /// proposal has only the sender's, so requiring them would make proposing
    /// impossible rather than safer.
    /// </remarks>
    /// <returns><c>null</c> when the proposal verifies, otherwise a refusal.</returns>
    public string? Verify(string? from, string? to)
    {
        // The identity's own self-signature is checked before its fingerprint is compared with the
        // envelope sender; a failure keeps the underlying reason after the prefix.
        if (Identity.VerifySelf() is { } problem)
        {
            return "The proposal's identity is not usable: " + problem;
        }

        if (!KeyFingerprint.Equal(Identity.Fingerprint, from))
        {
            return "The proposal's identity is not the key that sent it.";
        }

        // Both ends are checked separately; a contract naming the sender but some third host
        // instead of this one fails at the second check.
        if (Contract.DirectionFrom(from) is null)
        {
            return "The proposed contract is not between the sender and anybody.";
        }

        if (Contract.DirectionFrom(to) is null)
        {
            return "The proposed contract does not name this host.";
        }

        // Any sender that does not match party A is taken as party B, so this relies on the check
        // above having placed the sender in the contract.
        byte[]? mine = KeyFingerprint.Equal(from, Contract.PartyA) ? Contract.SignatureA : Contract.SignatureB;
        // A null here means the sender sent its half unsigned; the recipient's half is expected to
        // be null and is never examined.
        if (mine is null)
        {
            return "The sender has not signed their own proposal.";
        }

        // The signature is checked against the key this very message carries, which
        // is the one thing that proves both: the key is whoever signed, and the key
        // is genuinely who sent it. A different key here would be a host asserting
        // that some other key had agreed to its contract.
        if (!FederationSignature.Verify(Identity.SignaturePublicKey, Contract.SignedBytes(), mine))
        {
            return "The proposed contract is not signed by the key that sent it.";
        }

        return null;
    }
}
