namespace ValraVan.Federation;

/// <summary>
/// What a counterparty sends back after accepting a contract: who they are,
/// what they call themselves, and the contract that both of them have now
/// signed.
///
/// <para>The contract carries both signatures, and both member keys are in the
/// identity message already — so this message carries no signature of its own.
/// What it adds is the identity. A host reaches the one that is verifiable; a
/// host cannot verify a signature from a key it has never seen, and "never saw
/// their key" is the whole problem this exchange is solving.</para>
/// </summary>
public sealed record ContractAcceptance(
    FederationIdentity Identity,
    string ClaimedName,
    FederationContract Contract)
{
    /// <summary>
    /// The longest name this will carry. The name is only ever a convenience —
    /// keys are what authorise — but it is a convenience that gets rendered, so
    /// it is bounded like every other text field that reaches the screen.
    /// </summary>
    public const int MaximumTextLength = 200;

    /// <summary>
    /// The bytes sent: the message kind, the identity, the name and the
    /// contract. Everything in it is signed by something — the identity by its
    /// own key, both contract signatures by the parties — except the name, which
    /// is why the name is never trusted.
    /// </summary>
    public byte[] ToBytes() =>
        new CanonicalBytes()
            .Add("contract-acceptance")
            .Add(Identity.SignedBytes())
            .Add(Identity.SelfSignature)
            .Add(ClaimedName)
            .Add(Contract.SignedBytes())
            .AddNullable(Contract.SignatureA)
            .AddNullable(Contract.SignatureB)
            .ToArray();

    /// <summary>
    /// Reads an acceptance. Returns <c>null</c> when one was read, otherwise the
    /// reason it could not be — which is not a verdict that the acceptance is
    /// wrong, only that there is no parseable acceptance at all.
    /// </summary>
    public static string? TryParse(ReadOnlySpan<byte> body, out ContractAcceptance? acceptance)
    {
        // Cleared first so that every refusal below leaves the out value null; callers may rely on
        // the string alone.
        acceptance = null;
        CanonicalReader reader = new(body);
        // Fields are read in exactly the order ToBytes writes them, and AtEnd refuses any body
        // with bytes left over, so an appended extra field fails here rather than being silently
        // ignored.
        if (!reader.TryReadString(out string? kind)
            || kind != "contract-acceptance"
            || !reader.TryReadBytes(out ReadOnlySpan<byte> identity)
            || !reader.TryReadBytes(out ReadOnlySpan<byte> selfSignature)
            || !reader.TryReadString(out string? claimedName)
            || !reader.TryReadBytes(out ReadOnlySpan<byte> contractBytes)
            || !reader.TryReadNullableBytes(out ReadOnlySpan<byte> signatureA, out bool isNullA)
            || !reader.TryReadNullableBytes(out ReadOnlySpan<byte> signatureB, out bool isNullB)
            || !reader.AtEnd)
        {
            return "The acceptance could not be read.";
        }

        // Length counts UTF-16 code units, so a name of 200 characters that need surrogate pairs
        // counts as 400 and is refused.
        if (claimedName.Length > MaximumTextLength)
        {
            return $"A name is limited to {MaximumTextLength} characters.";
        }

        if (!FederationIdentity.TryParse(identity, selfSignature.ToArray(), out FederationIdentity? read))
        {
            return "The acceptance does not carry a readable identity.";
        }

        // The null flags keep an absent signature distinct from a present but empty one, so a
        // half-signed contract reaches TryParse with a real null.
        if (!FederationContract.TryParse(
            contractBytes,
            isNullA ? null : signatureA.ToArray(),
            isNullB ? null : signatureB.ToArray(),
            out FederationContract? contract))
        {
            return "The acceptance does not carry a readable contract.";
        }

        acceptance = new ContractAcceptance(read, claimedName, contract);
        return null;
    }

    /// <summary>
    /// Checks an acceptance against what the host already knows: that it came
    /// from the sender the envelope named, that the identity is usable, that the
    /// identity is someone the contract is actually between, and that the
    /// contract verifies against both keys.
    /// </summary>
    /// <remarks>
    /// Nothing in that is available until after the envelope's signature has been
    /// checked against a key the host already trusts — that is the whole point of
    /// the immediate-reply rule, and it is why this is a separate step rather than
    /// something <see cref="TryParse"/> does.
    /// </remarks>
    /// <returns><c>null</c> when the acceptance verifies, otherwise a refusal.</returns>
    public string? Verify(string? from, string? self, byte[] selfSigningKey)
    {
        // A missing key is the caller's error, not the sender's, so it throws rather than
        // returning a refusal.
        ArgumentNullException.ThrowIfNull(selfSigningKey);

        // Checked before the self-signature, so an identity from some other key is refused whether
        // or not it verifies.
        if (!KeyFingerprint.Equal(Identity.Fingerprint, from))
        {
            return "The acceptance carries an identity that is not the sender's.";
        }

        if (Identity.VerifySelf() is { } identityProblem)
        {
            return identityProblem;
        }

        bool selfIsA = KeyFingerprint.Equal(Contract.PartyA, self);
        bool selfIsB = KeyFingerprint.Equal(Contract.PartyB, self);
        // If this host is neither party the ternary still produces a value, but the next check
        // refuses on that case anyway.
        bool otherIsOtherParty = selfIsA ? KeyFingerprint.Equal(Contract.PartyB, from) : KeyFingerprint.Equal(Contract.PartyA, from);

        if (!(selfIsA || selfIsB) || !otherIsOtherParty)
        {
            return "That contract is not between this host and the sender.";
        }

        // The first argument is always party A's key and the second party B's: with this host as
        // B, the sender's key goes first.
        byte[] selfKey = selfIsA ? selfSigningKey : Identity.SignaturePublicKey;
        byte[] otherKey = selfIsA ? Identity.SignaturePublicKey : selfSigningKey;

        return Contract.Verify(selfKey, otherKey);
    }
}
