using ValraVan.Federation;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace ValraVan.Infrastructure.Federation;

/// <summary>
/// Background service that pulls federated <b>messages</b> — order proposals, statuses, questions, and
/// Money's signed <see cref="FederatedObjectTypes.Invoice"/>s — from this instance's relay mailbox, opens each one
/// against the key of the peer it claims, and lands it in the local inbox.
///
/// <para><b>It is the inbound half of the slice-13 transport.</b> <see cref="RelayClient"/> only moves opaque
/// bytes; this is what turns those bytes back into entities — and it refuses anything it cannot open. <b>Faith in, not
/// faith out</b>: a sender can only ever be vouched for by the key they sealed with, so a peer who did not hold the
/// key of the fingerprint it claims lands nothing.</para>
///
/// <para>Fail advisory: a federation that cannot be reached does not take local order taking down, so a poll that
/// fails is logged and the loop carries on.</para>
/// </summary>
public sealed partial class RelayPollService : BackgroundService
{
    /// <summary>How often this instance collects. A missed pass is never lost — the relay holds what was not taken.</summary>
    public static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(30);

    /// <summary>
    /// A relay client can hand over a body of any length, so kind is bounded before storage. No federated kind is
    /// anywhere near this.
    /// </summary>
    private const int MaximumKindLength = 256;

    /// <summary>
    /// How many messages one pass takes. A reconnecting peer with a backlog does not land in a single unbounded pass
    /// keeping the loop — and its database connection — busy until it is empty.
    /// </summary>
    private const int BatchSize = 50;

    private readonly IServiceScopeFactory scopes;
    private readonly IRelayClient relay;
    private readonly IFederationIdentityProvider identities;

    /// <summary>
    /// The mailbox URL is read through <see cref="IOptionsMonitor{T}.CurrentValue"/> on every pass rather than
    /// captured at construction. A value bound once at startup would leave an instance that came up before its
    /// configuration made <see cref="RelayOptions.IsConfigured"/> true taking no messages — and not the slightest
    /// indication why.
    /// </summary>
    private readonly IOptionsMonitor<RelayOptions> relayOptions;

    /// <summary>
    /// How a signature-keyed <em>message</em> with nothing to permit it is landed. This is where the gate is
    /// switchable — a mode option rather than a code change. Faith in the <i>peered key</i> stays unconditional
    /// under both modes: it is what the signature checks against, not policy.
    /// </summary>
    private readonly IOptions<ContractEnforcementOptions> options;
    private readonly ILogger<RelayPollService> logger;

    /// <summary>Wires the background loop.</summary>
    public RelayPollService(
        IServiceScopeFactory scopes,
        IRelayClient relay,
        IFederationIdentityProvider identities,
        IOptionsMonitor<RelayOptions> relayOptions,
        IOptions<ContractEnforcementOptions> options,
        ILogger<RelayPollService> logger)
    {
        this.scopes = scopes;
        this.relay = relay;
        this.identities = identities;
        this.relayOptions = relayOptions;
        this.options = options;
        this.logger = logger;
    }

    /// <inheritdoc />
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        using PeriodicTimer timer = new(PollInterval);
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                // The configuration check is repeated on every tick, so an instance configured
                // after startup begins collecting on its next pass.
                if (relayOptions.CurrentValue.IsConfigured)
                    await PollOnceAsync(stoppingToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
            {
                return;
            }
            catch (Exception ex)
            {
                LogPollFailed(ex);
            }

            // The first pass runs immediately at startup, and each later pass waits a full tick
            // after the previous one.
            try { await timer.WaitForNextTickAsync(stoppingToken).ConfigureAwait(false); }
            catch (OperationCanceledException) { return; }
        }
    }

    /// <summary>Collects once, landing everything the relay hands over. Public so it is directly testable.</summary>
    public async Task<int> PollOnceAsync(CancellationToken ct)
    {
        // The identity is read once per pass, so every message in the batch opens against the same
        // fingerprint and key; the mailbox is this instance's fingerprint. BatchSize caps the pass
        // at 50, and whatever is left waits for the next tick.
        ValraVan.Federation.IdentityKeyPair identity = await identities.GetAsync(ct).ConfigureAwait(false);
        IReadOnlyList<byte[]> collected = (await relay
            .CollectAsync(identity.Fingerprint, ct)
            .ConfigureAwait(false)).Take(BatchSize).ToList();
        // Returning before creating the scope keeps an empty pass from resolving any stores.
        if (collected.Count == 0) return 0;

        // One scope per pass, shared by every message in it, so all messages in a batch use the
        // same store instances.
        await using AsyncServiceScope scope = scopes.CreateAsyncScope();
        IServiceProvider sp = scope.ServiceProvider;

        IFederationPeerStore peers = sp.GetRequiredService<IFederationPeerStore>();
        FederationInbox inbox = sp.GetRequiredService<FederationInbox>();
        IFederationContractStore contracts = sp.GetRequiredService<IFederationContractStore>();

        int landed = 0;
        foreach (byte[] framed in collected)
        {
            /*
             * Whatever happens to one message — a refusal, or a failure to store it — the pass carries on with the
             * rest. The relay holds each message until its MailboxRetention elapses and this runs every 30
             * seconds, so a message that cannot be landed yet is simply offered again.
             */
            try
            {
                await OpenAndLandAsync(framed, identity, peers, inbox, contracts, ct).ConfigureAwait(false);
                // Only messages that returned without throwing are counted, and that includes ones
                // refused or dropped inside, so the count is messages handled rather than messages
                // stored.
                landed++;
            }
            catch (Exception ex)
            {
                LogMessageFailed(ex);
            }
        }
        return landed;
    }

    private async Task OpenAndLandAsync(
        byte[] framed, ValraVan.Federation.IdentityKeyPair identity, IFederationPeerStore peers,
        FederationInbox inbox, IFederationContractStore contracts, CancellationToken ct)
    {
        // The key resolver and replay check are synchronous callbacks, so the async stores are
        // blocked on here; the nonce check passes only when the inbox has not yet seen this sender
        // and nonce, so a message offered again after landing is refused as a replay.
        OpenedEnvelope opened = EnvelopeSeal.Open(
            framed,
            identity.Fingerprint,
            from => peers.ResolveSigningKeyAsync(from, ct).GetAwaiter().GetResult(),
            DateTimeOffset.UtcNow,
            (from, nonce, _) => !inbox.HasSeenAsync(from, nonce, ct).GetAwaiter().GetResult(),
            identity);

        // Both halves are checked because a refusal or a held-for-a-person result leaves nothing
        // landable; a missing envelope is treated the same as not appliable.
        if (!opened.Appliable || opened.Envelope is null)
        {
            /*
             * A message that opens but is held for a person is not an error — a money-moving message carrying its
             * own key does that — but it is still not landed, because nothing this slice routes can act on it. A
             * refusal here is an outcome, not a failure, so it is not a reason to stop this pass.
             */
            LogRefused(opened.Refusal ?? "the message was accepted but is held for a person");
            return;
        }

        FederationEnvelope envelope = opened.Envelope;

        // `Kind` is a sender-controlled container filename and `Body` their bytes. Neither has been interpreted yet.
        if (!IsLandableKind(envelope.Kind))
        {
            // Only the length is logged, not the kind itself, since a sender-controlled string may
            // be blank or very long.
            LogUnusableKind(envelope.From, envelope.Kind?.Length ?? 0);
            return;
        }

        if (!await PermittedAsync(envelope, contracts, ct).ConfigureAwait(false)) return;

        // A null body lands as an empty array, so the inbox never receives null bytes.
        await inbox.LandAsync(envelope.From, envelope.Nonce, envelope.Kind, opened.Body ?? [], ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Whether a message with this kind, sender, and contract is permitted — <b>and why not, when it is not</b>.
    ///
    /// <para>A contract referenced by id must be one this instance holds, fully signed, within its period, and whose
    /// agreement covers the sender and the kind. <b>Reading is unconditional; only the decision is mode-driven.</b>
    /// Under <see cref="ContractEnforcementMode.Warn"/>, a message that fails the check is landed and logged as
    /// unpermitted rather than dropped — the way to tell whether a message fails the check <i>before</i> switching
    /// mode and finding out that it did the hard way.</para>
    /// </summary>
    private async Task<bool> PermittedAsync(
        FederationEnvelope envelope, IFederationContractStore contracts, CancellationToken ct)
    {
        // Kinds that resolve as not requiring a permit skip the contract read entirely; a kind
        // that does not resolve falls through and must be permitted like any other.
        if (FederatedObjectTypes.Resolve(envelope.Kind, out FederatedObjectType? known) is null
            && known is { RequiresPermit: false }) return true;

        // A blank or missing contract id never reaches the store and counts as no contract, which
        // fails the check below.
        FederationContract? contract = string.IsNullOrWhiteSpace(envelope.ContractId)
            ? null
            : await contracts.GetAsync(envelope.ContractId!, ct).ConfigureAwait(false);

        DateTimeOffset now = DateTimeOffset.UtcNow;
        // ValidFrom is inclusive and ValidUntil exclusive, so a contract valid until 12:00 no
        // longer permits a message opened at exactly 12:00.
        bool permitted = contract is not null
            && contract.FullySigned
            && contract.ValidFrom <= now && contract.ValidUntil > now
            && contract.PermitFor(envelope.From, envelope.Kind) is not null;

        if (permitted) return true;

        // Only Enforce drops the message; any other mode value falls through to the warn path and
        // lands it.
        if (options.Value.Mode == ContractEnforcementMode.Enforce)
        {
            LogUnpermitted(envelope.From, envelope.Kind, envelope.ContractId ?? "(none)");
            return false;
        }

        LogUnpermittedWarnOnly(envelope.From, envelope.Kind, envelope.ContractId ?? "(none)");
        return true;
    }

    [LoggerMessage(Level = LogLevel.Warning, Message = "Refused {Kind} from {From}: contract {ContractId} does not permit it. Federation:Contracts:Mode is Enforce.")]
    private partial void LogUnpermitted(string from, string kind, string contractId);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Landed {Kind} from {From} with no agreement permitting it (contract {ContractId}). Federation:Contracts:Mode is Warn, so it was NOT refused — set it to Enforce once the peers you expect have signed contracts.")]
    private partial void LogUnpermittedWarnOnly(string from, string kind, string contractId);

    /// <summary>
    /// Whether a landed message's declared kind is one this instance can act on: non-blank and no longer than
    /// <see cref="MaximumKindLength"/>.
    /// </summary>
    private static bool IsLandableKind(string? kind) => !string.IsNullOrWhiteSpace(kind) && kind.Length <= MaximumKindLength;

    [LoggerMessage(Level = LogLevel.Debug, Message = "A collected federated message was refused: {Refusal}")]
    partial void LogRefused(string refusal);

    [LoggerMessage(Level = LogLevel.Warning, Message = "A federated message from {From} declared an unusable kind ({Length} chars) — not landed")]
    partial void LogUnusableKind(string from, int length);

    [LoggerMessage(Level = LogLevel.Warning, Message = "A collected federated message could not be processed; the rest of the pass continues")]
    partial void LogMessageFailed(Exception ex);

    [LoggerMessage(Level = LogLevel.Warning, Message = "A federation poll failed; the loop continues")]
    partial void LogPollFailed(Exception ex);
}
