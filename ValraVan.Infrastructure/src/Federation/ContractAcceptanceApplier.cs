using System.Text.Json;
using ValraVan.Application.Abstractions.Inbox;
using ValraVan.Application.Abstractions.MultiTenant;
using ValraVan.Federation;
using Microsoft.Extensions.Logging;

namespace ValraVan.Infrastructure.Federation;

/// <summary>
/// Takes in the counter-signature that completes an agreement and tells its author about it.
/// </summary>
/// <remarks>
/// <para>
/// The envelope is verified by the inbound service, and then <em>this</em> check checks the countersignature against the
/// contract it rode in on, because one signature proves a peer signed and says nothing about what.
/// </para>
/// <para>
/// A re-send of an acceptance already in force is quietly nothing, for the reason
/// <see cref="ApprovalAnswerApplier"/> gives for answers a human already replaced.
/// </para>
/// </remarks>
public sealed partial class ContractAcceptanceApplier : IFederatedObjectApplier
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly IFederationContractStore contracts;
    private readonly IInboxProducer inbox;
    private readonly IFederationIdentityProvider identities;
    private readonly IWorkspaceTenant workspace;
    private readonly ILogger<ContractAcceptanceApplier> logger;

    /// <summary>Creates the applier.</summary>
    public ContractAcceptanceApplier(
        IFederationContractStore contracts,
        IInboxProducer inbox,
        IFederationIdentityProvider identities,
        IWorkspaceTenant workspace,
        ILogger<ContractAcceptanceApplier> logger)
    {
        this.contracts = contracts;
        this.inbox = inbox;
        this.identities = identities;
        this.workspace = workspace;
        this.logger = logger;
    }

    /// <inheritdoc />
    public string Kind => FederatedObjectTypes.ContractAcceptance.Kind;

    /// <inheritdoc />
    public async Task ApplyAsync(FederatedArrival arrival, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(arrival);

        // An instance with no tenant pin has no inbox to file this in: the message waits for somewhere to land rather than
        // being lost, the same instruction ApprovalRequestApplier gives for the same reason.
        var tenant = workspace.TenantId;
        if (string.IsNullOrWhiteSpace(tenant))
        {
            throw new InvalidOperationException(
                "This instance has no workspace tenant, so there is nowhere to report an acceptance.");
        }

        var refusal = ContractAcceptance.TryParse(arrival.Payload, out var received);
        if (refusal is not null || received is null)
        {
            LogUnreadable(arrival.FromFingerprint, refusal ?? "the payload could not be read");
            throw new InvalidOperationException(
                $"A contract acceptance from {arrival.FromFingerprint} could not be read: " +
                $"{refusal ?? "the payload could not be read"}");
        }

        // The countersignature is checked against this instance's own identity, read once through the provider every
        // signing path already reads.
        var self = await identities.GetAsync(ct).ConfigureAwait(false);
        // Only the public signature key is published and passed on; the countersignature must
        // verify against this instance's own key, tying it to terms this instance authored.
        var publicKey = self.Publish().SignaturePublicKey;

        // The fingerprint passed in is the transport-authenticated sender, not any name in the
        // payload, so an acceptance cannot be credited to a different peer.
        var refusedBy = received.Verify(arrival.FromFingerprint, self.Fingerprint, publicKey);
        if (refusedBy is not null)
        {
            LogRefused(arrival.FromFingerprint, refusedBy);
            // A failed verification returns instead of throwing, so the message counts as handled
            // and is not retried; nothing is stored and no inbox item appears.
            return;
        }

        var contract = received.Contract;

        var stored = await contracts.GetAsync(contract.Id, ct).ConfigureAwait(false);
        // Only a fully signed stored contract stops here; a stored but partially signed one falls
        // through and is recorded again with the countersignature.
        if (stored is not null && stored.FullySigned)
        {
            LogAlreadyInForce(arrival.FromFingerprint, contract.Id);
            return;
        }

        // The contract is recorded before the inbox item is emitted, so if emitting fails and the
        // message is retried, the next attempt finds it in force and emits nothing.
        await contracts.RecordAsync(contract, ct).ConfigureAwait(false);

        await inbox.EmitTenantAsync(
            tenant!,
            new InboxItemDraft
            {
                Title = $"{arrival.FromFingerprint} countersigned an agreement",
                Summary = Describe(contract, arrival.FromFingerprint, received.ClaimedName),
                ContentType = "federation.contract_acceptance",
                ContentJson = JsonSerializer.Serialize(new
                {
                    from = arrival.FromFingerprint,
                    contractId = contract.Id,
                    signedBy = received.ClaimedName,
                    permits = contract.Permits.Select(p => new
                    {
                        kind = p.Kind,
                        direction = p.Direction.ToString(),
                        maxPerDay = p.MaxPerDay
                    }).ToArray(),
                    validFrom = contract.ValidFrom,
                    validUntil = contract.ValidUntil
                }, Json),
                Source = "federation",
                SourceId = ApprovalAnswerApplier.SourceIdFor(arrival.FromFingerprint, contract.Id),
                CorrelationId = contract.Id,
                Category = FederationBacklog.CategoryFor(arrival.FromFingerprint),
                Priority = "medium"
            },
            ct).ConfigureAwait(false);

        LogAgreed(arrival.FromFingerprint, contract.Id, contract.Permits.Count);
    }

    private static string Describe(FederationContract contract, string from, string claimedName)
    {
        // An agreement with no permits is reported as "nothing at all" rather than an empty list,
        // so a human reading it cannot mistake it for unrestricted.
        var permitted = contract.Permits.Count == 0
            ? "nothing at all"
            : string.Join(", ", contract.Permits.Select(p => $"{p.Kind} ({p.Direction})"));

        // The self-chosen name is trimmed, quoted and marked as the peer's own word, and left out
        // entirely when blank or whitespace.
        var label = string.IsNullOrWhiteSpace(claimedName)
            ? string.Empty
            : " They call themselves “" + claimedName.Trim() + "” — their own word for it.";

        return $"Terms you offered {from} are now agreed by both parties and in force until " +
            $"{contract.ValidUntil:u}. Permitted: {permitted}.{label}";
    }

    [LoggerMessage(Level = LogLevel.Warning,
        Message = "A contract acceptance from {From} could not be read: {Refusal}")]
    private partial void LogUnreadable(string from, string refusal);

    [LoggerMessage(Level = LogLevel.Warning,
        Message = "Refused a contract acceptance from {From}: {Refusal}")]
    private partial void LogRefused(string from, string refusal);

    [LoggerMessage(Level = LogLevel.Debug,
        Message = "{From} re-sent the acceptance of {ContractId}, which is already in force.")]
    private partial void LogAlreadyInForce(string from, string contractId);

    [LoggerMessage(Level = LogLevel.Information,
        Message = "{From} countersigned contract {ContractId}; {Permits} permit(s) are now in force.")]
    private partial void LogAgreed(string from, string contractId, int permits);
}
