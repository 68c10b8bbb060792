namespace ValraVan.Application.Abstractions.Inbox;

/// <summary>
/// Settings hierarchy resolver (plan §0.4):
/// deployment config (InboxAIOptions) &lt; plugin defaults &lt;
/// tenant &lt; inbox &lt; event type &lt; caller override.
/// </summary>
public interface IInboxSettingsResolver
{
    /// <summary>
    /// eventType and callerOverride default to null, so the inbox alone is enough to resolve
    /// settings.
    /// </summary>
    Task<AiFormatterOptions> ResolveAsync(
        Domain.Entities.Inbox inbox,
        InboxEventTypeOverrideRecord? eventType = null,
        AiFormatterOptions? callerOverride = null,
        CancellationToken cancellationToken = default);
}

/// <summary>Minimal event-type override DTO.</summary>
public sealed record InboxEventTypeOverrideRecord(
    string?  ContentType,
    string   Behavior);
