using ValraVan.Application.Abstractions.Inbox;
using ValraVan.Application.Abstractions.Inbox.Escalation;

using Microsoft.Extensions.DependencyInjection;
using ValraVan.Plugin.Abstractions;
using Microsoft.Extensions.Logging;

namespace ValraVan.Infrastructure.Inbox;

/// <summary>
/// The universal escalation channel: every user has an inbox, so a push into
/// it reaches them without any chat platform being configured.
///
/// <para>
/// Each row carries a source id per escalation and person, so a retried emit
/// collapses into the row already written.
/// </para>
/// </summary>
public sealed class InboxEscalationNotifier : IEscalationNotifier
{
    /// <summary>
    /// The row a target gets. Its own content type rather than the command's
    /// form, so the escalation card can differ from the command's.
    /// </summary>
    public const string EscalatedContentType = "inbox.escalated";

    /// <summary>The row the escalator gets back when someone acts.</summary>
    public const string ClosedContentType = "inbox.escalation_closed";

    private readonly IServiceScopeFactory _scopeFactory;
    private readonly ILogger<InboxEscalationNotifier> _logger;

    public InboxEscalationNotifier(
        IServiceScopeFactory scopeFactory,
        ILogger<InboxEscalationNotifier> logger)
    {
        _scopeFactory = scopeFactory ?? throw new ArgumentNullException(nameof(scopeFactory));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public string ChannelKey => "inbox";

    public Task<bool> NotifyEscalatedAsync(
        string tenantId, string userId, EscalationNotice notice, CancellationToken ct = default)
    {
        // A null notice throws, unlike blank ids, which only return false.
        ArgumentNullException.ThrowIfNull(notice);

        // Without a note, the summary names the escalator and the level. With a note, it is
        // "escalator: note".
        return DeliverAsync(tenantId, userId, new InboxItemDraft
        {
            Title = "Escalated to you: " + notice.Title,
            Summary = string.IsNullOrWhiteSpace(notice.Note)
                ? $"Escalated by {notice.EscalatedBy} (level {notice.Level})"
                : $"{notice.EscalatedBy}: {notice.Note}",
            ContentType = EscalatedContentType,
            Priority = Raise(notice.Priority),
            Source = "system",
            AggregateKey = notice.AggregateKey,

            // One row per escalation per person: a retried emit collapses here.
            SourceId = "escalated:" + notice.AggregateKey + ":" + userId,
        }, "escalation", ct);
    }

    /// <summary>
    /// The title keeps Action as given, while the summary lowercases it. An Action of "Approved"
    /// reads "...was approved by...".
    /// </summary>
    public Task<bool> NotifyEscalationClosedAsync(
        string tenantId, string escalatorUserId,
        EscalationClosedNotice notice, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(notice);

        return DeliverAsync(tenantId, escalatorUserId, new InboxItemDraft
        {
            Title = notice.Action + ": " + notice.Title,

            // The recipient sees what was done rather than guessing from a
            // row that went quiet.
            Summary = $"Your escalation was {notice.Action.ToLowerInvariant()} by {notice.By}",
            ContentType = ClosedContentType,
            Priority = "low",
            Source = "system",
            AggregateKey = notice.AggregateKey,
            SourceId = "escalation-closed:" + notice.AggregateKey + ":" + escalatorUserId,
        }, "escalation-closed", ct);
    }

    private async Task<bool> DeliverAsync(
        string tenantId, string userId, InboxItemDraft draft, string what, CancellationToken ct)
    {
        // The same guard covers both the escalated and the closed notices.
        if (string.IsNullOrWhiteSpace(userId) || string.IsNullOrWhiteSpace(tenantId))
        {
            // An escalation to no person sends nothing, and that is the truth
            // downstream: nothing was attempted, so the next channel is tried.
            return false;
        }

        try
        {
            // A fresh async scope per delivery keeps the producer's scoped dependencies tied to
            // this one emit.
            await using var scope = _scopeFactory.CreateAsyncScope();
            var producer = scope.ServiceProvider.GetRequiredService<IInboxProducer>();

            // The row goes to one address only. Raised and closed notices reuse AggregateKey, and
            // their SourceIds differ only in the prefix; for key "k1" and user "u1" they are
            // "escalated:k1:u1" and "escalation-closed:k1:u1".
            await producer.EmitAsync(ScopeContext.FromAuthenticated(userId, tenantId), draft, ct).ConfigureAwait(false);

            _logger.LogInformation(
                "{What} for escalation {AggregateKey} delivered to the inbox of {UserId}",
                what, draft.AggregateKey, userId);

            // A conflict means the same row answered — delivered all the same.
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex,
                "Inbox {What} for escalation {AggregateKey} to {UserId} failed",
                what, draft.AggregateKey, userId);

            // Any failure, including cancellation, reads as "not delivered" to the caller.
            return false;
        }
    }

    /// <summary>
    /// An escalation is by definition a thing someone did not handle in
    /// time, so it is never below high — whatever the command itself framed.
    /// </summary>
    private static string Raise(string? priority) =>
        string.Equals(priority, "urgent", StringComparison.OrdinalIgnoreCase)
            ? "urgent"
            : "high";
}
