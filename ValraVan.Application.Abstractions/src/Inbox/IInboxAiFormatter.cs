namespace ValraVan.Application.Abstractions.Inbox;

/// <summary>
/// POV validation step (plan §6.3): violation detection, remediation,
/// reconciliation and aggregate validation. The prompt and the AI
/// provider used are configurable per deployment/tenant.
/// </summary>
public interface IInboxAiFormatter
{
    /// <summary>
    /// The caller chooses which events to pass; the inbox and subscriber come with them.
    /// </summary>
    Task<AiFormatResult> FormatEventsAsync(
        Domain.Entities.Inbox inbox, Domain.Entities.Subscriber subscriber,
        IReadOnlyList<Domain.Aggregates.AggregateEvent> events,
        CancellationToken cancellationToken = default);
}
