using System.Text.Json;
using ValraVan.Application.Abstractions.Inbox;
using ValraVan.Application.Abstractions.MultiTenant;
using ValraVan.Federation;
using Microsoft.Extensions.Logging;

namespace ValraVan.Infrastructure.Federation;

/// <summary>
/// Records a message that proposes an agreement and lands it in the local inbox,
/// where a person decides whether to countersign it.
///
/// <para><b>The proposer's claims about itself are displayed, not believed.</b>
/// The fingerprint is the part that was checked against the sender. The name
/// and the note are the proposer's own words: they are checked by nothing and
/// are shown to the person as exactly that.</para>
/// </summary>
public sealed partial class ContractProposalApplier(
    IFederationContractStore contracts, IInboxProducer inbox, IFederationBacklog backlog, IFederationIdentityProvider identities, IWorkspaceTenant workspace, ILogger<ContractProposalApplier> logger) : IFederatedObjectApplier
{
    /// <summary>
    /// Web defaults give camelCase property names, so the fields nested inside ContentJson match
    /// the lowercase names written beside them.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Unresolved items that one peer may have waiting in this inbox at once.
    /// </summary>
    public const int MaximumWaitingPerPeer = 5;

    /// <summary>
    /// The dispatcher picks this applier by the ContractProposal kind, so only that kind of arrival
    /// is passed here.
    /// </summary>
    public string Kind => FederatedObjectTypes.ContractProposal.Kind;

    public async Task ApplyAsync(FederatedArrival arrival, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(arrival);

        // The inbox is per tenant; without one, neither the backlog count nor the emitted item has
        // a place to live.
        var tenant = workspace.TenantId;
        if (string.IsNullOrWhiteSpace(tenant))
        {
            throw new InvalidOperationException("This instance has no workspace tenant, so there is no inbox to land a proposal in.");
        }

        // Bounded before the payload is even read, so a peer with a full
        // backlog keeps its proposal queued rather than adding another item.
        var waiting = await backlog.CountWaitingAsync(tenant, arrival.FromFingerprint, ct).ConfigureAwait(false);
        if (waiting >= MaximumWaitingPerPeer)
        {
            LogBacklogFull(arrival.FromFingerprint, waiting);
            // Throwing rather than returning leaves the arrival undelivered, so it is retried
            // after the peer's waiting items are decided; at 5 waiting, a sixth proposal waits
            // outside the inbox.
            throw new InvalidOperationException(
                $"{arrival.FromFingerprint} already has {waiting} unresolved items waiting " +
                $"(limit {MaximumWaitingPerPeer}); this proposal stays queued.");
        }

        // Both the refusal text and a null proposal are checked, so a parser that returns neither
        // cannot let a null contract reach the store.
        string? refusal = ContractProposal.TryParse(arrival.Payload, out var proposal);
        if (refusal is not null || proposal is null)
        {
            LogUnreadable(arrival.FromFingerprint, refusal ?? "the payload could not be read");
            throw new InvalidOperationException($"A contract proposal from {arrival.FromFingerprint} could not be read: {refusal ?? "the payload could not be read"}");
        }

        // The outer signature already named this fingerprint as the sender, so
        // this can only fail for a proposal copied out of one envelope into
        // another — which the body still "verifies", because it is self-
        // consistent. Without this check it would land, and then be unanswerable.
        var own = await identities.GetAsync(ct).ConfigureAwait(false);
        // Returning instead of throwing drops the message for good: a proposal whose inner fields
        // name another sender or recipient will never verify, so retrying it would only fill the
        // queue again.
        if (proposal.Verify(arrival.FromFingerprint, own.Fingerprint) is { } verifyRefusal)
        {
            LogRefused(arrival.FromFingerprint, verifyRefusal);
            return;
        }

        // The terms are stored before the inbox item exists, so an answer that arrives for this
        // item can always find the contract it names.
        await contracts.RecordAsync(proposal.Contract, ct).ConfigureAwait(false);

        await inbox.EmitTenantAsync(tenant, new InboxItemDraft
        {
            Title = $"{Display(proposal.ClaimedName)} ({arrival.FromFingerprint}) proposes terms",
            Summary = Describe(proposal, arrival.FromFingerprint),
            ContentType = "federation.contract_proposal",

            // The signed fields travel in the message, so the answer is
            // produced from exactly what was proposed rather than re-fetched
            // under an id the sender chose.
            ContentJson = JsonSerializer.Serialize(new
            {
                fromFingerprint = arrival.FromFingerprint,
                contractId = proposal.Contract.Id,
                claimedName = proposal.ClaimedName,
                note = proposal.Note,
                permits = proposal.Contract.Permits
                    .Select(p => new { p.Kind, Direction = p.Direction.ToString(), p.MaxPerDay })
                    .ToArray(),
                proposal.Contract.ValidFrom,
                proposal.Contract.ValidUntil,
                proposal.Contract.MaxAutomaticCycles,
            }, Json),

            Source = "federation",
            SourceId = ApprovalAnswerApplier.SourceIdFor(arrival.FromFingerprint, proposal.Contract.Id),
            CorrelationId = proposal.Contract.Id,

            Category = FederationBacklog.CategoryFor(arrival.FromFingerprint),
            Priority = "high",
        }, ct).ConfigureAwait(false);

        // Logged only after both writes complete, so this line means the item is really waiting
        // for a person.
        LogProposed(arrival.FromFingerprint, proposal.Contract.Id, proposal.Contract.Permits.Count);
    }

    /// <summary>
    /// The name the proposer gave itself, quoted, or a neutral phrase when it
    /// gave none.
    /// </summary>
    private static string Display(string? claimed) =>
        string.IsNullOrWhiteSpace(claimed) ? "An unnamed peer" : $"“{claimed.Trim()}”";

    /// <summary>
    /// What the person reads when deciding. Deliberately explicit that the
    /// fingerprint is the reliable part and the note is not: a proposal that
    /// reads nothing but "Alice" is too thin to act on, and one that still lists
    /// what would actually be permitted is not.
    /// </summary>
    private static string Describe(ContractProposal proposal, string from)
    {
        var contract = proposal.Contract;
        // An empty permit list is spelled out instead of leaving a blank, so the person sees that
        // the agreement would allow nothing.
        var permits = contract.Permits.Count == 0
            ? "nothing at all"
            : string.Join(", ", contract.Permits.Select(p => $"{p.Kind} ({p.Direction})"));

        // The note is trimmed and quoted, and left out entirely when blank, so whitespace-only
        // text never shows up as an empty quotation.
        var note = string.IsNullOrWhiteSpace(proposal.Note) ? string.Empty : $" They say: “{proposal.Note.Trim()}”.";

        return $"{from} proposes an agreement permitting {permits}, " +
               $"valid {contract.ValidFrom:u} to {contract.ValidUntil:u}.{note} " +
               "The name and note are their own words and have been checked by nothing. " +
               "Nothing is permitted unless you countersign.";
    }

    [LoggerMessage(Level = LogLevel.Warning, Message = "A contract proposal from {From} could not be read: {Refusal}")]
    private partial void LogUnreadable(string from, string refusal);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Refused a contract proposal from {From}: {Refusal}")]
    private partial void LogRefused(string from, string refusal);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Refused a contract proposal from {From}: {Waiting} of theirs are already undecided.")]
    private partial void LogBacklogFull(string from, int waiting);

    [LoggerMessage(Level = LogLevel.Information, Message = "{From} proposed contract {ContractId} with {Permits} permit(s); awaiting a person.")]
    private partial void LogProposed(string from, string contractId, int permits);
}
