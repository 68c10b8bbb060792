namespace ValraVan.Infrastructure.ClickHouse;

/// <summary>
/// Configuration for the ClickHouse analytics module.
/// </summary>
public sealed class ClickHouseOptions
{
    public const string SectionName = "ClickHouse";

    /// <summary>
    /// Empty or whitespace means no warehouse: the no-op writer is registered and nothing is
    /// inserted.
    /// </summary>
    public string ConnectionString { get; set; } = string.Empty;

    /// <summary>
    /// Target table for inbox event projections.
    /// </summary>
    public string EventsTable { get; set; } = "valravan.gf_events";

    /// <summary>
    /// Whether to project inbox bus events into the ClickHouse events table.
    /// When <c>false</c>, the <c>IClickHouseEventWriter</c> service is still
    /// registered (for application-code use) but no automatic consumer is
    /// wired and no InboxBusEvent writes happen.
    /// </summary>
    public bool ProjectInboxEvents { get; set; } = true;
}
