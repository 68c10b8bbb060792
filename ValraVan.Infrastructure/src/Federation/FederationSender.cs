using Dispatch;

using ValraVan.Federation;

using ValraVan.Storage.EfCore;

using Microsoft.Extensions.Logging;

namespace ValraVan.Infrastructure.Federation;

/// <summary>
/// Seals <b>this instance's</b> message for another instance, under whatever agreement is in force, and hands it to
/// the relay.
/// </summary>
/// <remarks>
/// <para>
/// <b>Why it seals the whole message rather than just the contract/permit.</b> Two instances here usually do not
/// share an operator: they share nothing but the contract between them, and they find each other through a relay they
/// both talk to. A body carrying only the contract and the permit would still have to
/// travel somehow, so the relay would end up holding the content — which is what this whole arrangement exists to
/// stop. Sealing the whole message means the relay sees a sender fingerprint, a recipient fingerprint, a type and a
/// size, and nothing else. That holds whether or not a contract is in force: with one, the recipient gets its content
/// and proof that the sender was in the arrangement; without one, it gets its content — the contract is not what
/// keeps the content safe, the recipient's decryption is.
/// </para>
/// <para>
/// <b>Why enforcement is on the receiving side, not here, on the sending one.</b> A sender deciding whether it may
/// send would still have to enforce the peer's grant, which is exactly the problem — you cannot make another
/// instance's code do as you say. So this sends whenever it can (the recipient is a known, trusted peer — that part
/// cannot be waived, because without it there is no way to address the envelope) and does <b>not</b> refuse to send
/// merely for want of a contract; it logs that it is sending outside any agreement, because that is the thing an
/// operator needs to be able to see, and an instance that does enforce contracts will refuse it.
/// </para>
/// <para>
/// <b>Why "I do not know that peer" is the one refusal here, and says so out loud.</b> Without the peer's identity
/// there is nothing to seal to and nowhere to send. So this answers with <see cref="UnknownPeer" /> — a value
/// the caller can print — rather than swallowing the message, and a library that is a host extension does not reach
/// for the console itself.
/// </para>
/// </remarks>
public sealed partial class FederationSender : IFederationSender
{
    /// <summary>For how long a sealed message is valid.</summary>
    public static readonly TimeSpan Lifetime = TimeSpan.FromDays(7);

    private readonly IFederationPeerStore _peers;
    private readonly IFederationContractStore _contracts;
    private readonly IFederationIdentityProvider _identity;
    private readonly IPublisher _publisher;
    private readonly ILogger<FederationSender> _logger;
    private readonly ValraVanDbContext _outboxContext;

    /// <summary>
    /// Returned when nothing is known about the peer being addressed, so an operator is not left wondering why a
    /// message they thought they had sent is nowhere. The caller decides how to surface it — this library does not
    /// assume it is standing behind a console.
    /// </summary>
    public const string UnknownPeer = "Nothing is known about that peer, so there is nowhere to send.";

    /// <summary>Initialises a new instance.</summary>
    public FederationSender(IFederationPeerStore peers, IFederationContractStore contracts,
        IFederationIdentityProvider identities, IPublisher publisher,
        ILogger<FederationSender> logger, ValraVanDbContext outboxContext)
    {
        _peers = peers;
        _contracts = contracts;
        _identity = identities;
        _publisher = publisher;
        _logger = logger;
        _outboxContext = outboxContext;
    }

    /// <inheritdoc />
    public async Task<string?> SendAsync(
        string toFingerprint, FederatedObjectType type, byte[] body, CancellationToken ct = default)
    {
        // Only null, empty or whitespace fingerprints are rejected here; an unknown but
        // well-formed one is answered below with a value, not an exception.
        ArgumentException.ThrowIfNullOrWhiteSpace(toFingerprint);
        ArgumentNullException.ThrowIfNull(type);
        ArgumentNullException.ThrowIfNull(body);

        // Resolving the peer comes first because its identity is what the envelope is sealed to;
        // nothing after this runs for an unknown peer, so no contract lookup, seal or publish
        // happens.
        FederationIdentity? recipient = await _peers.ResolveIdentityAsync(toFingerprint, ct).ConfigureAwait(false);
        // The unknown-peer case is both logged and returned, so the operator sees it in the log
        // even if the caller ignores the string.
        if (recipient is null) { LogUnknownPeer(toFingerprint); return UnknownPeer; }

        IdentityKeyPair self = await _identity.GetAsync(ct).ConfigureAwait(false);
        // The lookup is keyed on this instance's own fingerprint, the recipient, the object kind
        // and the current time, so a contract that has expired or not yet started is treated as
        // absent.
        FederationContract? contract = await _contracts.FindForSendAsync(
            self.Fingerprint, toFingerprint, type.Kind, DateTimeOffset.UtcNow, ct).ConfigureAwait(false);
        // A missing contract is only a warning, and only for types that require a permit; the
        // message is sealed and sent either way.
        if (contract is null && type.RequiresPermit) { LogNoContract(toFingerprint, type.Kind); }

        // Without a contract the seal carries an empty contract id rather than null, so the
        // envelope shape stays the same in both cases. The message is valid for Lifetime from now,
        // for example sent now and expiring seven days later.
        byte[] framed = EnvelopeSeal.Seal(
            self, self.Fingerprint, recipient, type.Kind, contract?.Id ?? string.Empty, body,
            DateTimeOffset.UtcNow, Lifetime);
        // The dispatch is addressed by the resolved recipient's fingerprint, not the caller's
        // string, so the relay sees the identity that the message was actually sealed to.
        await _publisher.PublishAsync(new FederationDispatch(recipient.Fingerprint, framed), ct).ConfigureAwait(false);

        // Flushed here rather than left to a background sweep, so that sending is not contingent on a background
        // loop running.
        await _outboxContext.SaveChangesAsync(ct).ConfigureAwait(false);

        // Only the sealed length is logged; the body never reaches the log.
        LogQueued(recipient.Fingerprint, type.Kind, framed.Length);
        // Null means the message was queued; the only non-null answer is UnknownPeer.
        return null;
    }

    [LoggerMessage(
        EventId = 1113900369, EventName = nameof(LogUnknownPeer), Level = LogLevel.Warning,
        Message = "Refused to send to {ToFingerprint}: it is not a trusted peer of this instance")]
    private partial void LogUnknownPeer(string toFingerprint);

    [LoggerMessage(
        EventId = 892722436, EventName = nameof(LogNoContract), Level = LogLevel.Warning,
        Message = "Sending {Kind} to {Peer} under NO agreement: no fully-signed contract in force permits " +
                  "it. The message still goes; a receiver enforcing contracts will refuse it.")]
    private partial void LogNoContract(string peer, string kind);

    [LoggerMessage(
        EventId = 1106129928, EventName = nameof(LogQueued), Level = LogLevel.Information,
        Message = "Sealed a {Kind} for {ToFingerprint} ({Bytes} bytes) and queued it for the relay")]
    private partial void LogQueued(string toFingerprint, string kind, int bytes);
}
