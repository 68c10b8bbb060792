using ValraVan.Application.Abstractions.MultiTenant;
using ValraVan.Federation;
using Microsoft.Extensions.Logging;

namespace ValraVan.Infrastructure.Federation;

/// <summary>
/// The only codepath by which a permit comes to exist between two instances —
/// making one, and meaning one.
/// </summary>
/// <remarks>
/// It makes a contract and it countersigns one, and that is all. It does not
/// watch, so a contract that lapses lapses quietly until somebody makes another.
/// </remarks>
public sealed partial class FederationNegotiation : IFederationNegotiation
{
    private readonly IFederationSender sender;
    private readonly IFederationContractStore contracts;
    private readonly IFederationIdentityProvider identities;
    private readonly IFederationPeerStore peers;
    private readonly IJoinedAccount account;
    private readonly ILogger<FederationNegotiation> logger;

    public FederationNegotiation(
        IFederationSender sender,
        IFederationContractStore contracts,
        IFederationIdentityProvider identities,
        IFederationPeerStore peers,
        IJoinedAccount account,
        ILogger<FederationNegotiation> logger)
    {
        this.sender = sender;
        this.contracts = contracts;
        this.identities = identities;
        this.peers = peers;
        this.account = account;
        this.logger = logger;
    }

    /// <summary>
    /// What an instance calls itself when its operator has not given it a name.
    /// Named here rather than left as a blank line in a proposal that asks a
    /// stranger to trust the other end.
    /// </summary>
    public const string UnnamedHost = "An unnamed ValraVan instance";

    /// <summary>
    /// Offers an agreement, and sends it. Returns <see langword="null"/> once
    /// the offer has left, or the reason it did not.
    /// </summary>
    /// <remarks>
    /// **The offer is recorded before it is sent.** Recording first means that
    /// when the peer's countersigned copy arrives back, the id carried in it
    /// already exists here: the same contract, gaining the second half, not a
    /// second contract that happens to look the same. If the send then fails
    /// the contract simply stands, one-signed — it confers nothing until it is
    /// whole.
    /// </remarks>
    public async Task<string?> ProposeAsync(
        string peerFingerprint,
        IReadOnlyList<ContractPermit> permits,
        DateTimeOffset validFrom,
        DateTimeOffset validUntil,
        string? note,
        CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(peerFingerprint);
        ArgumentNullException.ThrowIfNull(permits);

        // An agreement that confers nothing is not an agreement, and offering
        // one would be a channel carrying a deal without its shape.
        if (permits.Count == 0)
        {
            return "A proposal has to permit something; an agreement that permits nothing is not one.";
        }

        // Equal instants are refused too: a window that opens and closes at the same moment
        // permits nothing.
        if (validUntil <= validFrom)
        {
            return "The proposed terms stop before they start.";
        }

        var self = await this.identities.GetAsync(ct).ConfigureAwait(false);

        // Compared through KeyFingerprint.Equal rather than string equality, so this check and the
        // one in Other treat fingerprints alike.
        if (KeyFingerprint.Equal(self.Fingerprint, peerFingerprint))
        {
            return "This instance cannot make an agreement with itself.";
        }

        // Before anything is signed or sent: an agreement with nobody is a
        // broadcast with grammar.
        var remote = await this.peers.ResolveIdentityAsync(peerFingerprint, ct).ConfigureAwait(false);

        // Checked before signing or recording, so an unknown fingerprint leaves no one-signed
        // contract behind.
        if (remote is null)
        {
            return "Nothing is known about that peer, so there is nowhere to send.";
        }

        var contract = FederationContract.Create(0, self.Fingerprint, peerFingerprint, permits, validFrom, validUntil)
            .Sign(self);

        await this.contracts.RecordAsync(contract, ct).ConfigureAwait(false);

        var proposal = new ContractProposal(
            self.Publish(),
            ClaimedName: this.Name(),
            Note: Trim(note),
            contract);

        var refusal = await this.sender.SendAsync(
            peerFingerprint,
            FederatedObjectTypes.ContractProposal,
            proposal.ToBytes(),
            ct).ConfigureAwait(false);

        // The contract recorded above stays as it is; only the caller and the log learn that it
        // never left.
        if (refusal is not null)
        {
            this.LogProposalRefused(peerFingerprint, refusal);

            return refusal;
        }

        this.LogProposed(peerFingerprint, contract.Id, permits.Count);

        return null;
    }

    /// <summary>
    /// Countersigns an offer that arrived, and sends it back. Returns
    /// <see langword="null"/> once the terms are agreed and the countersig has
    /// been delivered, or the reason either half did not.
    /// </summary>
    public async Task<string?> AcceptAsync(string contractId, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(contractId);

        var offered = await this.contracts.GetAsync(contractId, ct).ConfigureAwait(false);

        if (offered is null)
        {
            return "No such offer is recorded here.";
        }

        // A fully signed contract has nothing left to add. Signing it again would only resend
        // terms the peer already holds as agreed.
        if (offered.FullySigned)
        {
            return "Those terms are already agreed by both parties.";
        }

        // Fetched only after the stored offer passes its checks, so a missing or finished offer
        // costs no identity lookup.
        var self = await this.identities.GetAsync(ct).ConfigureAwait(false);

        // Where the answer goes is the other party named in the contract
        // itself, not whoever happened to hand us the offer.
        var peer = Other(offered, self.Fingerprint);

        if (peer is null)
        {
            return "That agreement is not between this instance and anybody.";
        }

        // An offer that already carries this instance's signature is one it
        // made itself; only the other party countersigns it.
        if (offered.SignatureFor(self.Fingerprint) is not null)
        {
            return "This instance proposed those terms; it is the other party who countersigns.";
        }

        // What is delivered is the original document with the one remaining
        // signature, so that the first half travels with it unaltered.
        var contract = offered.Sign(self);

        // Adding this instance's signature is all that changed, so if the contract is still not
        // whole, the other party's half was never there. Refusing here keeps an unsigned offer
        // from being recorded as agreed.
        if (!contract.FullySigned)
        {
            return "That offer carries no signature from the peer who sent it.";
        }

        // Recording comes before sending, so a failed send still leaves the agreement in force
        // here. That is why the failure below returns a message naming the peer instead of passing
        // the bare refusal through.
        await this.contracts.RecordAsync(contract, ct).ConfigureAwait(false);

        var accepted = new ContractAcceptance(self.Publish(), ClaimedName: this.Name(), contract);

        var refusal = await this.sender.SendAsync(
            peer,
            FederatedObjectTypes.ContractAcceptance,
            accepted.ToBytes(),
            ct).ConfigureAwait(false);

        if (refusal is not null)
        {
            // Recorded and unsent is the worst of the three outcomes and the one
            // the caller has to be told about by name: this instance now holds
            // the agreement in force, while the peer's copy carries one
            // signature and the handshake looks, from there, like it never
            // finished.
            this.LogAcceptanceUnsent(peer, contractId, refusal);

            return "The terms are agreed and recorded here, but telling " + peer + " failed: " + refusal;
        }

        this.LogAccepted(peer, contractId, contract.Permits.Count);

        return null;
    }

    /// <summary>The end of a contract this key did not sign.</summary>
    private static string? Other(FederationContract contract, string self)
    {
        // When self is PartyA the answer is PartyB. When self is PartyB it is PartyA. When self is
        // neither, null comes back, which AcceptAsync turns into a refusal rather than sending to
        // a stranger.
        if (!KeyFingerprint.Equal(contract.PartyA, self))
        {
            return KeyFingerprint.Equal(contract.PartyB, self) ? contract.PartyA : (string?)null;
        }

        return contract.PartyB;
    }

    /// <summary>
    /// This instance's own name, for the note it attaches to a proposal.
    /// </summary>
    /// <remarks>
    /// An operator who leaves the account unnamed sends <see cref="UnnamedHost"/>
    /// instead.
    /// </remarks>
    private string Name()
    {
        // A name of only whitespace counts as no name, so the peer always receives readable text.
        return string.IsNullOrWhiteSpace(this.account.Name) ? UnnamedHost : this.account.Name!.Trim();
    }

    /// <summary>
    /// Bounds an operator's note, and keeps it optional: an absent note is the
    /// empty string.
    /// </summary>
    private static string Trim(string? note)
    {
        // A note of 600 characters after trimming keeps its first 512; the length is taken from
        // the trimmed text, so surrounding whitespace never counts against the limit.
        return string.IsNullOrWhiteSpace(note) ? string.Empty : note.Trim()[..Math.Min(note.Trim().Length, 512)];
    }

    #region Logging

    /// <summary>
    /// LoggerMessage binds placeholders by parameter name, so the message can list them in a
    /// different order from the method's parameters.
    /// </summary>
    [LoggerMessage(Level = LogLevel.Information, Message = "Proposed contract {ContractId} to {Peer} with {Permits} permit(s); it permits nothing until they countersign and that reaches us.")]
    private partial void LogProposed(string peer, string contractId, int permits);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Could not propose terms to {Peer}: {Refusal}")]
    private partial void LogProposalRefused(string peer, string refusal);

    [LoggerMessage(Level = LogLevel.Information, Message = "Countersigned {ContractId} with {Peer}; {Permits} permit(s) are now in force.")]
    private partial void LogAccepted(string peer, string contractId, int permits);

    [LoggerMessage(Level = LogLevel.Error, Message = "Countersigned {ContractId} and RECORDED IT IN FORCE, but could not tell {Peer}: {Refusal}. They still hold a half-signed offer, so nothing will arrive under it.")]
    private partial void LogAcceptanceUnsent(string peer, string contractId, string refusal);

    #endregion
}
