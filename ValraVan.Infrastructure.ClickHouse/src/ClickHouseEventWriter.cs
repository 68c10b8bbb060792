using ClickHouse.Client.ADO;
using ClickHouse.Client.Copy;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace ValraVan.Infrastructure.ClickHouse;

/// <summary>
/// Writes <see cref="ClickHouseEventRow"/> rows into the <c>valravan.gf_events</c>
/// table via the ClickHouse.Client bulk-insert API.
///
/// Column order on the wire must match the table definition exactly.
/// <see cref="ClickHouseBulkCopy"/> addresses columns by name when
/// <see cref="ClickHouseBulkCopy.ColumnNames"/> is set, so the explicit
/// <c>ColumnNames</c> array below is the authoritative mapping rather than
/// trusting positional alignment.
///
/// Connection lifetime: one new <see cref="ClickHouseConnection"/> per call.
/// The HTTP transport is connection-pooled by the driver itself, so creating
/// a new ADO connection per write adds little overhead.
/// </summary>
internal sealed class ClickHouseEventWriter : IClickHouseEventWriter
{
    private readonly ClickHouseOptions _options;
    private readonly ILogger<ClickHouseEventWriter> _logger;

    public ClickHouseEventWriter(IOptions<ClickHouseOptions> options, ILogger<ClickHouseEventWriter> logger)
    {
        _options = options.Value;
        _logger = logger;
    }

    public async Task InsertAsync(ClickHouseEventRow row, CancellationToken cancellationToken = default)
    {
        // Without a connection string the call returns quietly with nothing written, so a writer
        // resolved directly still never throws over a missing configuration.
        if (string.IsNullOrWhiteSpace(_options.ConnectionString))
        {
            return;
        }

        await using var connection = new ClickHouseConnection(_options.ConnectionString);

        await connection.OpenAsync(cancellationToken);

        using var bulk = new ClickHouseBulkCopy(connection)
        {
            DestinationTableName = _options.EventsTable,
            ColumnNames =
            [
                "event_id",
                "tenant_id",
                "source",
                "event_type",
                "aggregate_key",
                "user_id",
                "status",
                "priority",
                "title",
                "summary",
                "content_type",
                "correlation_id",
                "tags",
                "created_at",
                "updated_at",
            ],
        };

        // InitAsync loads the destination table's column types, which the driver needs to
        // serialise the row, so it must finish before WriteToServerAsync.
        await bulk.InitAsync();

        // Values must follow ColumnNames one for one; adding a column means adding it in both
        // arrays at the same position.
        object[] rowValues =
        [
            row.EventId,
            row.TenantId,
            row.Source,
            row.EventType,
            row.AggregateKey,
            row.UserId,
            row.Status,
            row.Priority,
            row.Title,
            row.Summary,
            row.ContentType,
            row.CorrelationId,
            row.Tags.ToArray(),
            row.CreatedAt,
            row.UpdatedAt,
        ];

        // A single row is sent as a one-element batch; each call makes one insert round trip.
        await bulk.WriteToServerAsync([rowValues], cancellationToken);

        _logger.LogDebug(
            "ClickHouse INSERT gf_events: tenant={Tenant} source={Source} event={EventId}",
            row.TenantId, row.Source, row.EventId);
    }
}
