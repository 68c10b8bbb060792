namespace ValraVan.Application.Abstractions.Inbox;

/// <summary>
/// The POV validation step (plan §6.3). Invokes a validation lambda that
/// merges findings from connected consensus spheres and produces an
/// assessment: whether the aggregate behaves in a manner consistent with
/// the POV, or whether a more thorough look at the event stream is
/// warranted. Mirrors IPovInitializationCallback's role for POVs.
/// </summary>
public interface IInboxPovCallback
{
    /// <summary>
    /// Receives the entire event stream for the inbox and subscriber.
    /// </summary>
    Task<InboxPovResult> ExecuteAsync(
        Domain.Entities.Inbox       inbox,
        Domain.Entities.Subscriber  subscriber,
        IReadOnlyList<Domain.Aggregates.AggregateEvent> eventStream,
        CancellationToken cancellationToken = default);
}

/// <summary>
/// Error defaults to null, so a result can be built without it; SuggestedAction and Urgency are
/// optional too.
/// </summary>
public sealed record InboxPovResult(
    bool    Ok,
    string  Assessment,
    string? SuggestedAction,
    string? Urgency,
    string? Error = null);
