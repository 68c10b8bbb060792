namespace ValraVan.Infrastructure.Inbox;

/// <summary>
/// Settings for the inbox audit cleanup sweep.
/// </summary>
public sealed class InboxAuditCleanupOptions
{
    /// <summary>When false the sweep does not run. Default: true.</summary>
    public bool Enabled { get; set; } = true;

    /// <summary>How often the sweep runs, in hours. Default: 24.</summary>
    public int IntervalHours { get; set; } = 24;

    /// <summary>Delay after startup before the first sweep, in minutes. Default: 5.</summary>
    public int StartupDelayMinutes { get; set; } = 5;

    /// <summary>
    /// How long silent events are kept. Default: 30 days.
    /// </summary>
    public int SilentEventsRetentionDays { get; set; } = 30;

    /// <summary>
    /// How long acknowledged outbox deliveries are kept before removal.
    /// Undelivered rows are kept however old. Default: 7 days.
    /// </summary>
    public int DispatchedOutboxRetentionDays { get; set; } = 7;
}
