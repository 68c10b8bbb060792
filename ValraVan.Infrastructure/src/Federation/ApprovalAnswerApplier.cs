using System.Text.Json;

using ValraVan.Application.Abstractions.Inbox;
using ValraVan.Federation;
using Microsoft.Extensions.Logging;

namespace ValraVan.Infrastructure.Federation;

/// <summary>
/// Lands a peer's answer to one of this instance's own federation requests.
///
/// <para>
/// The landing is separate from acting on the answer: the answer is a <em>report</em>. It
/// says the peer granted or refused the request this instance sent — it does not by itself
/// send anything, modify a table, or run a command. Acting on a grant is a decision that
/// belongs to a person reading the inbox item. Making the answer compute something the
/// moment it arrives would turn a reply into an instruction.
/// </para>
/// </summary>
public sealed partial class ApprovalAnswerApplier(
    IInboxProducer inbox,
    IFederationBacklog backlog,
    ValraVan.Application.Abstractions.MultiTenant.IWorkspaceTenant workspace,
    ILogger<ApprovalAnswerApplier> logger) : IFederatedObjectApplier
{
    /// <summary>
    /// How many unresolved items one peer may have waiting for a human at once.
    ///
    /// <para>
    /// Each answer becomes a row on an inbox a person has to read through, so a single peer
    /// flooding it would starve the tenant's inbox for every other peer. The figure is a
    /// deliberate limit, per peer. It is not a tunable: refusing here <em>is</em> the
    /// mechanism. Resolving one frees the slot.
    /// </para>
    /// </summary>
    public const int MaximumWaitingPerPeer = 5;

    public string Kind => FederatedObjectTypes.ApprovalAnswer.Kind;

    /// <summary>
    /// Writes the answer where a person's own queue reads it, as a federation item, in the
    /// workspace tenant's inbox.
    ///
    /// <para>
    /// The workspace tenant rather than <c>ITenantContext</c>: the drain carries no caller
    /// identity, and it is a background loop rather than a caller.
    /// </para>
    /// </summary>
    public async Task ApplyAsync(FederatedArrival arrival, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(arrival);

        // The tenant is pinned by configuration, so every peer's answer lands in the same inbox.
        string tenantId = workspace.TenantId;
        if (string.IsNullOrWhiteSpace(tenantId))
        {
            throw new InvalidOperationException(
                "This instance has no Tenant:Id pin, so there is no inbox to land a federated answer in.");
        }

        // The cap is checked before the payload is parsed, so a peer at its limit is held back
        // even when its answer is unreadable.
        int waiting = await backlog.CountWaitingAsync(tenantId, arrival.FromFingerprint, ct).ConfigureAwait(false);
        // At exactly five waiting the sixth is refused; resolving one item lets the next answer
        // through on a later pass.
        if (waiting >= MaximumWaitingPerPeer)
        {
            // Thrown rather than returned: the item is left queued-but-undelivered and comes
            // round again next pass, by which time the operator will have had a chance to act.
            LogBacklogFull(arrival.FromFingerprint, waiting);
            throw new InvalidOperationException(
                $"{arrival.FromFingerprint} already has {waiting} unresolved items waiting " +
                $"(limit {MaximumWaitingPerPeer}); this answer stays queued.");
        }

        string? refusal = ApprovalAnswerPayload.TryParse(arrival.Payload, out ApprovalAnswerPayload? answer);
        // Both are checked, so a parser that returns no refusal but also no answer is still
        // treated as unreadable.
        if (refusal is not null || answer is null)
        {
            LogUnreadable(arrival.FromFingerprint, refusal ?? "the payload could not be read");
            // Thrown like the backlog case, so an unreadable payload also stays queued and comes
            // round again each pass instead of being dropped.
            throw new InvalidOperationException(
                $"A federated approval answer from {arrival.FromFingerprint} could not be read: " +
                (refusal ?? "the payload could not be read"));
        }

        // Said as a report ("granted"/"refused"), because nothing here has granted anything.
        string verdict = answer.Granted ? "granted" : "refused";

        // The backlog count is read before this write with no lock, so two answers from one peer
        // landing at once can both pass the check and exceed the cap by one.
        await inbox.EmitTenantAsync(tenantId, new InboxItemDraft
        {
            Title = $"{arrival.FromFingerprint} {verdict} the request {answer.OriginId}",
            Summary =
                $"A federated peer reports that it {verdict} a request this instance sent. " +
                "This is a report of their decision, not permission to do anything here.",

            // What is stored is the answer and the peer it arrived from.
            ContentType = "federation.approval_answer",
            ContentJson = JsonSerializer.Serialize(new
            {
                fromPeer = arrival.FromFingerprint,
                originId = answer.OriginId,
                granted = answer.Granted,
                grant = answer.Grant,
            }, Json),

            Source = "federation",

            // Built from the peer and the request id, so a re-read of the same answer lands
            // under the same id.
            SourceId = SourceIdFor(arrival.FromFingerprint, answer.OriginId),

            // The request's own id, so an answer and the request awaiting it resolve together.
            CorrelationId = answer.OriginId,

            Category = FederationBacklog.CategoryFor(arrival.FromFingerprint),
            Priority = "medium",
        }, ct).ConfigureAwait(false);

        LogLanded(arrival.FromFingerprint, answer.OriginId, answer.Granted);
    }

    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading; the anonymous object's names
    /// are camelCase already.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>The id the answer lands under, made deterministic so a re-read is a no-op.</summary>
    public static string SourceIdFor(string fromFingerprint, string originId) => $"{fromFingerprint}|{originId}";

    [LoggerMessage(
        Level = LogLevel.Information,
        Message = "{From} answered {OriginId} (granted: {Granted}) — it is waiting in the inbox")]
    private partial void LogLanded(string from, string originId, bool granted);

    [LoggerMessage(
        Level = LogLevel.Warning,
        Message = "A federated approval answer from {From} could not be read: {Refusal}")]
    private partial void LogUnreadable(string from, string refusal);

    [LoggerMessage(
        Level = LogLevel.Warning,
        Message = "{From} already has {Waiting} unresolved items waiting — holding this answer back")]
    private partial void LogBacklogFull(string from, int waiting);
}
