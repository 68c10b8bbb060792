using System.Text.Json;
using ValraVan.Application.Abstractions.Inbox;
using ValraVan.Application.Abstractions.MultiTenant;
using ValraVan.Federation;
using Microsoft.Extensions.Logging;

namespace ValraVan.Infrastructure.Federation;

/// <summary>
/// Lands a federated <see cref="FederatedObjectTypes.ApprovalRequest"/> in the inbox as something a human has to answer, and
/// nowhere near somewhere that does.
/// </summary>
/// <remarks>
/// <para>
/// Two decisions here and only these two. First, <em>landing is not granting</em>: a request resolves to nothing, reaches no
/// store, and changes no policy. Second, the item is addressed by the <strong>fingerprint the transport authenticated</strong>,
/// never by the <c>From</c> string inside the envelope, which the message names itself — see
/// <see cref="FederatedArrival.FromFingerprint"/>. Addressing by the self-declared name is precisely how one peer would put
/// its request into another's inbox.
/// </para>
/// </remarks>
public sealed partial class ApprovalRequestApplier : IFederatedObjectApplier
{
    /// <summary>
    /// How many unresolved approval requests may already be waiting from one peer before the next is refused.
    /// </summary>
    /// <remarks>
    /// A normal relationship between two peers settles into no-unresolved-requests steady state: a question is asked and
    /// answered, and the inbox is empty again. Twenty-five.
    /// </remarks>
    public const int MaximumWaitingPerPeer = 25;

    /// <summary>
    /// Web defaults serialise the anonymous payload below with camelCase names, so the inbox
    /// content keys read from, prompt, action and originId.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly IInboxProducer inbox;
    private readonly IFederationBacklog backlog;
    private readonly IWorkspaceTenant workspace;
    private readonly ILogger<ApprovalRequestApplier> logger;

    /// <summary>Creates the applier.</summary>
    public ApprovalRequestApplier(
        IInboxProducer inbox,
        IFederationBacklog backlog,
        IWorkspaceTenant workspace,
        ILogger<ApprovalRequestApplier> logger)
    {
        this.inbox = inbox;
        this.backlog = backlog;
        this.workspace = workspace;
        this.logger = logger;
    }

    /// <inheritdoc />
    public string Kind => FederatedObjectTypes.ApprovalRequest.Kind;

    /// <inheritdoc />
    public async Task ApplyAsync(FederatedArrival arrival, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(arrival);

        // An instance with no tenant pin has no inbox to put this in. Staying unapplied is right: the message waits for
        // somewhere to land rather than being filed in a tenant that does not exist.
        var tenant = workspace.TenantId;
        if (string.IsNullOrWhiteSpace(tenant))
        {
            throw new InvalidOperationException(
                "This instance has no Tenant:Id pin, so there is no inbox to land a federated request in.");
        }

        // A peer may queue every question it likes, and the messages will wait. They will not reach the inbox a human reads.
        // It stays queued until the inbox has room.
        var waitingFromPeer = await backlog.CountWaitingAsync(tenant!, arrival.FromFingerprint, ct).ConfigureAwait(false);
        // The count is taken before this request is added, so at 25 waiting the 26th is refused
        // while 24 waiting still admits one, bringing the total to 25.
        if (waitingFromPeer >= MaximumWaitingPerPeer)
        {
            LogBacklogFull(arrival.FromFingerprint, waitingFromPeer);
            // Throwing rather than returning leaves the message unapplied, so it is retried later
            // instead of being dropped, the same way a missing tenant is handled.
            throw new InvalidOperationException(
                $"{arrival.FromFingerprint} already has {waitingFromPeer} unresolved requests waiting " +
                $"(limit {MaximumWaitingPerPeer}); this one stays queued until some are answered.");
        }

        // The peer-level cap runs before parsing, so a full backlog holds back even a malformed
        // message without reading it.
        var refusal = ApprovalRequestPayload.TryParse(arrival.Payload, out var request);
        // Both checks are needed: a null refusal with a null request would otherwise reach the
        // inbox code and dereference nothing.
        if (refusal is not null || request is null)
        {
            LogUnreadable(arrival.FromFingerprint, refusal ?? "the payload could not be read");
            throw new InvalidOperationException(
                $"A federated approval request from {arrival.FromFingerprint} could not be read: " +
                $"{refusal ?? "the payload could not be read"}");
        }

        // The title shows the authenticated fingerprint ahead of the peer's own prompt text, so a
        // human always sees who is asking, whatever the prompt claims.
        await inbox.EmitTenantAsync(
            tenant!,
            new InboxItemDraft
            {
                Title = $"{arrival.FromFingerprint} asks: {request.Prompt}",
                Summary = $"A federated peer is requesting approval to {request.Action}. " +
                          "Nothing has run and nothing is authorised.",
                ContentType = "federation.approval_request",
                ContentJson = JsonSerializer.Serialize(new
                {
                    from = arrival.FromFingerprint,
                    prompt = request.Prompt,
                    action = request.Action,
                    originId = request.OriginId
                }, Json),
                Source = "federation",
                SourceId = ApprovalAnswerApplier.SourceIdFor(arrival.FromFingerprint, request.OriginId),
                CorrelationId = request.OriginId,
                Category = FederationBacklog.CategoryFor(arrival.FromFingerprint),
                Priority = "medium"
            },
            ct).ConfigureAwait(false);

        LogLanded(arrival.FromFingerprint, request.OriginId);
    }

    [LoggerMessage(Level = LogLevel.Information,
        Message = "A federated approval request from {From} ({OriginId}) is waiting in the inbox")]
    private partial void LogLanded(string from, string originId);

    [LoggerMessage(Level = LogLevel.Warning,
        Message = "A federated approval request from {From} could not be read: {Refusal}")]
    private partial void LogUnreadable(string from, string refusal);

    [LoggerMessage(Level = LogLevel.Warning,
        Message = "{From} already has {Waiting} unresolved requests waiting — holding this one back")]
    private partial void LogBacklogFull(string from, int waiting);
}
