using System;
using System.Linq;

namespace ValraVan.Federation;

/// <summary>
/// Walks the contract-of-contracts: answers, for a contract between two
/// federations, which contract each of those federations' own parent
/// authorised it under.
/// </summary>
public static class ContractChain
{
    /// <summary>
    /// The reason whose governing contract does not authorise
    /// <paramref name="member"/>; null when it does.
    /// </summary>
    /// <remarks>
    /// A member contract is valid only when both parties sit directly
    /// under the governing contract's two parties in the reason's
    /// membership tree, the member names that contract by id, and every
    /// permit it grants is one the governing contract grants too and
    /// does not outlast the cap the governing one sets.
    ///
    /// Something has to sit at the top: a party whose own root is itself,
    /// so the member contract is the one governing both. Two federations
    /// that answer to nobody make the mandate decentralised but do not
    /// remove the need for one, so this is where that need shows.
    /// </remarks>
    public static string? Authorises(
        FederationContract member,
        FederationContract? governing,
        Func<string, string> rootOf,
        DateTimeOffset at)
    {
        ArgumentNullException.ThrowIfNull(member);
        ArgumentNullException.ThrowIfNull(rootOf);

        var rootA = rootOf(member.PartyA);
        var rootB = rootOf(member.PartyB);

        // Both parties must be their own roots; if only one is, the contract still needs a
        // governing contract below.
        var atTop = KeyFingerprint.Equal(rootA, member.PartyA) &&
                    KeyFingerprint.Equal(rootB, member.PartyB);
        if (atTop)
        {
            return governing is null
                ? null
                : "Neither party has a parent, so this contract governs itself.";
        }

        if (governing is null)
        {
            return $"'{member.PartyA}' or '{member.PartyB}' answers to a parent, so this contract " +
                   "needs a governing one and names none.";
        }

        if (member.GoverningContractId is null)
        {
            return "This contract does not name a governing contract.";
        }

        if (!string.Equals(member.GoverningContractId, governing.Id, StringComparison.Ordinal))
        {
            return $"This contract names governing contract {member.GoverningContractId}, " +
                   $"not {governing.Id}.";
        }

        // Both roots must be parties to the governing contract, otherwise the member could borrow
        // a contract between unrelated federations.
        if (governing.DirectionFrom(rootA) is null || governing.DirectionFrom(rootB) is null)
        {
            return $"The governing contract is not between '{rootA}' and '{rootB}'.";
        }

        if (at < governing.ValidFrom)
        {
            return $"The governing contract does not start until {governing.ValidFrom:u}.";
        }

        // ValidUntil is exclusive: a check at exactly that instant already counts as ended.
        if (at >= governing.ValidUntil)
        {
            return $"The governing contract ended at {governing.ValidUntil:u}.";
        }

        return Attenuates(member, governing, rootA, rootB);
    }

    private static string? Attenuates(
        FederationContract member,
        FederationContract governing,
        string rootA,
        string rootB)
    {
        foreach (var permit in member.Permits)
        {
            // Maps the permit's sending party to that party's root: AToB sends from PartyA, so
            // rootA; otherwise rootB.
            var directionRoot = KeyFingerprint.Equal(
                permit.Direction == ContractDirection.AToB ? member.PartyA : member.PartyB,
                member.PartyA)
                ? rootA
                : rootB;

            // The governing direction is looked up from the root, not reused from the member,
            // because the roots may appear in the governing contract in the opposite order.
            if (governing.DirectionFrom(directionRoot) is not { } governingDirection)
            {
                return $"The governing contract does not cover '{directionRoot}'.";
            }

            // Kinds match by ordinal comparison, so permit kinds differing only in case are
            // different permits.
            var granted = governing.Permits.FirstOrDefault(x =>
                x.Direction == governingDirection &&
                string.Equals(x.Kind, permit.Kind, StringComparison.Ordinal));
            if (granted is null)
            {
                return $"The governing contract does not permit '{permit.Kind}' from '{directionRoot}', " +
                       "so this contract cannot either.";
            }

            // A cap on the governing permit binds the member: a missing member limit counts as
            // unlimited and fails, as does any larger number. With a cap of 100, 100 passes and
            // 101 or null fails.
            if (granted.MaxPerDay is { } cap &&
                (permit.MaxPerDay is null || permit.MaxPerDay > cap))
            {
                return $"The governing contract allows {cap} '{permit.Kind}' per day and this " +
                       $"contract claims {permit.MaxPerDay?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "no limit"}.";
            }
        }

        return null;
    }
}
