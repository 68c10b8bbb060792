using System.Diagnostics.CodeAnalysis;
using ValraVan.Plugin.Abstractions;
using Microsoft.Extensions.Logging;

namespace ValraVan.Infrastructure.ClickHouse;

/// <summary>
/// Projects every inbox bus event into one gf_events row, dropping events it cannot map or that
/// carry no tenant or item identity.
/// </summary>
public sealed class ClickHouseInboxConsumer : IInboxEventConsumer
{
    /// <summary>
    /// Plugin key used by the host to identify this consumer.
    /// </summary>
    public const string PluginKeyValue = "clickhouse-projection";

    /// <summary>
    /// Guid.Empty in "D" format; status-change ids begin with the item id, so a prefix test catches
    /// both id shapes.
    /// </summary>
    private static readonly string EmptyGuidPrefix = Guid.Empty.ToString();

    private readonly IClickHouseEventWriter _writer;
    private readonly ILogger<ClickHouseInboxConsumer> _logger;

    public ClickHouseInboxConsumer(IClickHouseEventWriter writer, ILogger<ClickHouseInboxConsumer> logger)
    {
        _writer = writer;
        _logger = logger;
    }

    public string PluginKey => PluginKeyValue;

    // The audit projection subscribes to every inbox routing key.
    public string[] RoutingKeys => ["inbox.#"];

    public async Task HandleAsync(InboxBusEvent evt, CancellationToken ct)
    {
        var row = Project(evt);
        // Unknown variants are logged and skipped instead of thrown, so new event kinds do not
        // fail the handler.
        if (row is null)
        {
            _logger.LogWarning("ClickHouse consumer received unknown InboxBusEvent variant: {Type}", evt.GetType().Name);
            return;
        }

        // A degenerate row (NULL / whitespace tenant, or a Guid.Empty item
        // identity) must NOT reach gf_events. An empty tenant_id would
        // bypass per-tenant row-policy isolation, so such rows are
        // rejected at the source rather than silently included.
        if (IsDegenerate(row))
        {
            _logger.LogWarning(
                "ClickHouse consumer dropped degenerate inbox event (no tenant/identity) — " +
                "EventType={EventType} Source={Source} EventId={EventId} TenantId='{TenantId}'. " +
                "Not projected to gf_events (would bypass per-tenant row-policy isolation).",
                row.EventType, row.Source, row.EventId, row.TenantId);
            return;
        }

        await _writer.InsertAsync(row, ct);
    }

    /// <summary>
    /// A row is degenerate when its tenant id is <c>null</c>/empty/whitespace,
    /// or when its event id is derived from the empty item identity
    /// <c>"00000000-0000-0000-0000-000000000000"</c>.
    /// </summary>
    [SuppressMessage("Enumeration", "MA0002:IgnoreCaseArgumentOrComparer", Justification = "Guid empty-value canonical check")]
    internal static bool IsDegenerate(ClickHouseEventRow row) =>
        string.IsNullOrWhiteSpace(row.TenantId) ||
        row.EventId.StartsWith(EmptyGuidPrefix, StringComparison.Ordinal);

    /// <summary>
    /// Returns null for any variant other than Emitted or StatusChanged; HandleAsync treats null as
    /// unknown.
    /// </summary>
    internal static ClickHouseEventRow? Project(InboxBusEvent evt) => evt switch
    {
        InboxBusEvent.Emitted e => new(
            EventId: e.Inner.ItemId.ToString(),
            TenantId: e.Inner.TenantId,
            Source: e.Inner.Source,
            EventType: "inbox.item.emitted",
            AggregateKey: e.Inner.AggregateKey ?? string.Empty,
            UserId: e.Inner.UserId,
            Status: "pending",
            Priority: e.Inner.Priority,
            Title: e.Inner.Title,
            Summary: e.Inner.Summary,
            ContentType: e.Inner.ContentType,
            CorrelationId: e.Inner.CorrelationId ?? string.Empty,
            Tags: [],
            CreatedAt: e.Inner.EmittedAtUtc,
            UpdatedAt: e.Inner.EmittedAtUtc),

        InboxBusEvent.StatusChanged sc => new(
            EventId: sc.Inner.ItemId + ":" + sc.Inner.ChangedAt.ToString("O"),
            TenantId: sc.Inner.TenantId,
            Source: sc.Inner.Source,
            EventType: "inbox.item.status_changed",
            AggregateKey: string.Empty,
            UserId: sc.Inner.ChangedBy,
            Status: sc.Inner.NewStatus,
            Priority: string.Empty,
            Title: "status: " + sc.Inner.OldStatus + " → " + sc.Inner.NewStatus,
            Summary: sc.Inner.Note,
            ContentType: sc.Inner.ContentType,
            CorrelationId: sc.Inner.CorrelationId ?? string.Empty,
            Tags: [sc.Inner.OldStatus, sc.Inner.NewStatus],
            CreatedAt: sc.Inner.ChangedAt,
            UpdatedAt: sc.Inner.ChangedAt),

        _ => null,
    };
}
