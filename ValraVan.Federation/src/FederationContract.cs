namespace ValraVan.Federation;

using System.Buffers.Text;
using System.Security.Cryptography;

/// <summary>
/// A bilateral agreement between two peers, naming what each is prepared to
/// be asked to do — and, just as importantly, what is not allowed at all.
///
/// A peer is an adversary as well as a collaborator. Without a contract, a
/// node that trusts another also grants it the *attack* surface: nothing
/// stops it sending that peer a huge observation set, a million scenarios,
/// or messages at a rate that duplicates every event. A contract fixes the
/// size, the rate and the kind of work up front, so a misbehaving peer can
/// waste nothing.
///
/// It is symmetric: it permits each side to send certain things to the
/// other. Both sides sign it, so neither can later claim it agreed to
/// something it did not.
///
/// Parties are named in canonical order. Automatic rounds are bounded
/// by <see cref="AutomaticCycles"/> — two, by default.
/// </summary>
public sealed record FederationContract(
    int Version,
    string PartyA,
    string PartyB,
    IReadOnlyList<ContractPermit> Permits,
    DateTimeOffset ValidFrom,
    DateTimeOffset ValidUntil,
    string? GoverningContractId,
    byte[]? SignatureA,
    byte[]? SignatureB,
    int? MaxAutomaticCycles = null)
{
    public const string IdPrefix = "gfc1:";
    private const string Domain = "valravan.federation.contract.v1";

    /// <summary>
    /// Automatic rounds laid down by a given contract. A peer can refuse good
    /// data, answer slowly, return a different object for the same id, or
    /// simply never settle on where convergence ends. Two follow-ups are
    /// therefore enough to complete an exact exchange while refusing to chase
    /// a counterpart indefinitely. Explicit operator and agent round trips are
    /// unaffected by this automatic bound.
    /// </summary>
    public const int DefaultAutomaticCycles = 2;

    /// <summary>
    /// Null falls back to DefaultAutomaticCycles, but only here. The encoded bytes still record
    /// null.
    /// </summary>
    public int AutomaticCycles => MaxAutomaticCycles ?? DefaultAutomaticCycles;

    /// <summary>
    /// The most permits a contract may carry. A contract permits kinds, not a
    /// list of object ids, so it stays bounded in size; each kind may be
    /// permitted only once per direction.
    /// </summary>
    public const int MaximumPermits = 256;

    public static FederationContract Create(
        int version, string first, string second,
        IReadOnlyList<ContractPermit> permits,
        DateTimeOffset validFrom, DateTimeOffset validUntil,
        string? governingContractId = null, int? maxAutomaticCycles = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(first);
        ArgumentException.ThrowIfNullOrWhiteSpace(second);
        ArgumentNullException.ThrowIfNull(permits);
        if (string.Equals(first, second, System.StringComparison.Ordinal))
            throw new System.ArgumentException("A contract needs two different parties.", nameof(second));

        // Ordinal sort so the same two parties give the same PartyA and PartyB whichever order
        // they are passed in. The Id depends on this, and Verify rejects a contract whose parties
        // are out of order.
        var (a, b) = string.CompareOrdinal(first, second) < 0 ? (first, second) : (second, first);
        return new FederationContract(version, a, b, Canonical(permits), validFrom, validUntil,
            governingContractId, null, null, maxAutomaticCycles);
    }

    /// <summary>Null when this identity is not one of the two parties.</summary>
    public ContractDirection? DirectionFrom(string from)
    {
        if (KeyFingerprint.Equal(from, PartyA)) return ContractDirection.AToB;
        if (KeyFingerprint.Equal(from, PartyB)) return ContractDirection.BToA;
        return null;
    }

    /// <summary>The bytes both parties sign. Neither signature is inside them.</summary>
    public byte[] SignedBytes()
    {
        // The field order here must match the read order in TryParse exactly. Changing either
        // breaks parsing and changes every contract Id. The signatures are left out, so the Id is
        // the same before, during and after signing.
        var bytes = new CanonicalBytes()
            .Add(Domain).Add(Version)
            .Add(PartyA).Add(PartyB)
            .Add(GoverningContractId)
            .Add(ValidFrom).Add(ValidUntil)
            .Add(MaxAutomaticCycles.HasValue ? MaxAutomaticCycles.Value.ToString(System.Globalization.CultureInfo.InvariantCulture) : null)
            .Add(Permits.Count);
        foreach (var p in Permits)
            bytes.Add(p.Kind).Add((long)p.Direction).Add(p.MaxPerDay.HasValue ? p.MaxPerDay.Value.ToString(System.Globalization.CultureInfo.InvariantCulture) : null);
        return bytes.ToArray();
    }

    public bool FullySigned => SignatureA is { Length: > 0 } && SignatureB is { Length: > 0 };

    /// <summary>
    /// Content address of the agreement. A contract is referenced by many
    /// objects, so it has to be obtainable by id rather than carried
    /// everywhere in full.
    /// </summary>
    public string Id => IdPrefix + Base64Url.EncodeToString(
        SHA256.HashData(SignedBytes()));

    /// <summary>Parse an agreement and the two signatures over it.</summary>
    public static bool TryParse(System.ReadOnlySpan<byte> signedBytes, byte[]? signatureA, byte[]? signatureB,
        out FederationContract? contract)
    {
        contract = null;
        var reader = new CanonicalReader(signedBytes);
        // The count is checked against MaximumPermits before the list is allocated below. A
        // crafted count therefore cannot force a large allocation, and the cast to int cannot
        // overflow.
        if (!reader.TryReadString(out var domain) || domain != Domain
            || !reader.TryReadInt64(out var version) || version is < 0 or > int.MaxValue
            || !reader.TryReadString(out var partyA) || !reader.TryReadString(out var partyB)
            || !reader.TryReadNullableString(out var governing)
            || !reader.TryReadInstant(out var validFrom) || !reader.TryReadInstant(out var validUntil)
            || !reader.TryReadNullableString(out var cycles)
            || !reader.TryReadInt64(out var count) || count is < 0 or > MaximumPermits)
            return false;

        var permits = new System.Collections.Generic.List<ContractPermit>((int)count);
        for (int i = 0; i < count; i++)
        {
            if (!reader.TryReadString(out var kind) || !reader.TryReadInt64(out var direction)
                || !System.Enum.IsDefined((ContractDirection)direction)
                || !reader.TryReadNullableString(out var perDay))
                return false;
            int? parsed = null;
            if (perDay is not null)
            {
                if (!int.TryParse(perDay, System.Globalization.CultureInfo.InvariantCulture, out var value))
                    return false;
                parsed = value;
            }
            permits.Add(new ContractPermit(kind, (ContractDirection)direction, parsed));
        }
        // Trailing bytes are rejected, so a contract parses only from bytes its own SignedBytes
        // would produce.
        if (!reader.AtEnd)
            return false;

        int? automaticCycles = null;
        if (cycles is not null)
        {
            // Negative caps are refused. Zero is accepted and gives AutomaticCycles of 0.
            if (!int.TryParse(cycles, System.Globalization.CultureInfo.InvariantCulture, out var parsed) || parsed < 0)
                return false;
            automaticCycles = parsed;
        }
        // Party order, permit order and dates are not checked here. The signatures are attached as
        // given. Verify performs those checks.
        contract = new FederationContract((int)version, partyA, partyB, permits,
            validFrom, validUntil, governing, signatureA, signatureB, automaticCycles);
        return true;
    }

    /// <summary>The signature by either named party, else null.</summary>
    public byte[]? SignatureFor(string party)
    {
        if (KeyFingerprint.Equal(party, PartyA)) return SignatureA;
        if (KeyFingerprint.Equal(party, PartyB)) return SignatureB;
        return null;
    }

    /// <summary>One party's signature added; both must be present to be agreed.</summary>
    public FederationContract Sign(IdentityKeyPair key)
    {
        ArgumentNullException.ThrowIfNull(key);
        var fingerprint = key.Fingerprint;
        // The signed bytes exclude both signatures, so either party may sign first and both sign
        // identical bytes.
        var signature = key.Sign(SignedBytes());
        // The with expression keeps any signature the other party has already added.
        if (KeyFingerprint.Equal(fingerprint, PartyA)) return this with { SignatureA = signature };
        if (KeyFingerprint.Equal(fingerprint, PartyB)) return this with { SignatureB = signature };
        throw new System.ArgumentException($"{fingerprint} is not a party to this contract.", nameof(key));
    }

    /// <summary>Null when the contract is genuinely agreed between these two keys.</summary>
    public string? Verify(byte[] partyAKey, byte[] partyBKey)
    {
        // Cheap structural checks run before any signature verification.
        if (Permits.Count == 0) return "A contract permits nothing, which is not an agreement.";
        // Needed because TryParse and the record constructor accept any order. An out-of-order
        // contract has a different Id from the one Create would build for the same terms.
        if (!IsCanonical()) return "The contract's parties or permits are not in canonical order.";
        if (ValidUntil <= ValidFrom) return "The contract stops before it starts.";
        if (SignatureA is null || SignatureB is null) return "A contract signed by one party is a proposal, not an agreement.";

        var bytes = SignedBytes();
        if (!FederationSignature.Verify(partyAKey, bytes, SignatureA)) return $"{PartyA} did not sign this contract.";
        if (!FederationSignature.Verify(partyBKey, bytes, SignatureB)) return $"{PartyB} did not sign this contract.";
        return null;
    }

    /// <summary>
    /// The permit that authorises sending <paramref name="kind"/>, if any.
    /// </summary>
    public ContractPermit? PermitFor(string from, string kind)
    {
        if (DirectionFrom(from) is not { } direction) return null;
        var permit = Permits.FirstOrDefault(x => x.Direction == direction && string.Equals(x.Kind, kind, System.StringComparison.Ordinal));
        if (permit is not null) return permit;

        // A reply is permitted by the permit for the request it answers,
        // granted in the other direction.
        var asked = RepliesTo(kind);
        // Same reply rule as in PermitsSending: the request's permit, looked up in the opposite
        // direction.
        if (asked is not null)
            return Permits.FirstOrDefault(x => x.Direction != direction && string.Equals(x.Kind, asked, System.StringComparison.Ordinal));

        // A rotation or a revocation is consented to by signature, not by permit.
        if (string.Equals(kind, FederatedObjectTypes.IdentityRotation.Kind, System.StringComparison.Ordinal)
            || string.Equals(kind, FederatedObjectTypes.KeyRevocation.Kind, System.StringComparison.Ordinal))
            return Permits.FirstOrDefault(x => x.Kind == kind);
        return null;
    }

    /// <summary>
    /// Null when <paramref name="from"/> may send <paramref name="kind"/> now.
    /// A permit for one direction does not imply another: each direction is an
    /// agreement in its own right.
    /// </summary>
    public string? PermitsSending(string from, string kind, DateTimeOffset at)
    {
        if (DirectionFrom(from) is not { } direction) return $"{from} is not a party to this contract.";
        // The window is half-open: ValidFrom is inclusive and ValidUntil is exclusive.
        if (at < ValidFrom) return $"This contract does not start until {ValidFrom:u}.";
        if (at >= ValidUntil) return $"This contract ended at {ValidUntil:u}.";

        if (Permits.Any(x => x.Direction == direction && string.Equals(x.Kind, kind, System.StringComparison.Ordinal)))
            return null;

        // A reply is allowed only when the other side is permitted to send the
        // request it answers, so it cannot be used to push unasked.
        if (RepliesTo(kind) is { } asked
            && Permits.Any(x => x.Direction != direction && string.Equals(x.Kind, asked, System.StringComparison.Ordinal)))
            return null;

        if (string.Equals(kind, FederatedObjectTypes.IdentityRotation.Kind, System.StringComparison.Ordinal)
            || string.Equals(kind, FederatedObjectTypes.KeyRevocation.Kind, System.StringComparison.Ordinal))
            return null; // consented to by signature, not by count

        return $"This contract does not permit '{kind}' in that direction.";
    }

    /// <summary>The request a given reply answers, when replies are governed by one.</summary>
    private static string? RepliesTo(string kind)
    {
        if (string.Equals(kind, FederatedObjectTypes.ApprovalAnswer.Kind, System.StringComparison.Ordinal))
            return FederatedObjectTypes.ApprovalRequest.Kind;
        if (string.Equals(kind, FederatedObjectTypes.ActionResult.Kind, System.StringComparison.Ordinal))
            return FederatedObjectTypes.ActionRequest.Kind;
        return null;
    }

    /// <summary>
    /// Equality covers the signed bytes and both signatures. An unsigned contract and its signed
    /// copy are therefore unequal, yet they share an Id and a hash code.
    /// </summary>
    public bool Equals(FederationContract? other)
        => other is not null
           && SignedBytes().AsSpan().SequenceEqual(other.SignedBytes())
           && SameSignature(SignatureA, other.SignatureA)
           && SameSignature(SignatureB, other.SignatureB);

    /// <summary>
    /// Only the signed bytes are hashed. Equal contracts always have equal signed bytes, so this
    /// stays consistent with Equals.
    /// </summary>
    public override int GetHashCode()
    {
        var hash = new System.HashCode();
        hash.AddBytes(SignedBytes());
        return hash.ToHashCode();
    }

    private static bool SameSignature(byte[]? left, byte[]? right)
        => left is null ? right is null : right is not null && left.AsSpan().SequenceEqual(right);

    /// <summary>
    /// Sorts by kind in ordinal order, then by direction. After sorting, duplicates sit next to
    /// each other, so a single pass finds them.
    /// </summary>
    private static List<ContractPermit> Canonical(IReadOnlyList<ContractPermit> permits)
    {
        var result = permits
            .OrderBy(x => x.Kind, System.StringComparer.Ordinal)
            .ThenBy(x => (int)x.Direction)
            .ToList();
        for (int i = 1; i < result.Count; i++)
        {
            if (string.Equals(result[i].Kind, result[i - 1].Kind, System.StringComparison.Ordinal)
                && result[i].Direction == result[i - 1].Direction)
                throw new System.ArgumentException(
                    $"'{result[i].Kind}' is permitted twice in the same direction.",
                    nameof(permits));
        }
        return result;
    }

    private bool IsCanonical()
    {
        // Rejects equal parties as well as reversed ones.
        if (string.CompareOrdinal(PartyA, PartyB) >= 0) return false;
        for (int i = 1; i < Permits.Count; i++)
        {
            int order = string.CompareOrdinal(Permits[i - 1].Kind, Permits[i].Kind);
            // Permits must be strictly increasing. An equal kind with an equal direction is a
            // duplicate.
            if (order > 0 || (order == 0 && Permits[i - 1].Direction >= Permits[i].Direction))
                return false;
        }
        return true;
    }
}
