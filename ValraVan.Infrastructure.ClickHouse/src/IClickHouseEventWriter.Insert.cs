using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace ValraVan.Infrastructure.ClickHouse;

/// <summary>Row written to the events table by projectors.</summary>
public sealed record ClickHouseEventRow(
    string EventId,
    string TenantId,
    string Source,
    string EventType,
    string? AggregateKey,
    string? UserId,
    string? Status,
    string? Priority,
    string? Title,
    string? Summary,
    string? ContentType,
    string? CorrelationId,
    IReadOnlyList<string> Tags,
    System.DateTime CreatedAt,
    System.DateTime UpdatedAt);

/// <summary>Minimal ClickHouse sink consumed by event projectors.</summary>
public partial interface IClickHouseEventWriter
{
    /// <summary>
    /// Writes one row per call. Callers cannot rely on the row being stored, because the fallback
    /// implementation completes without writing anything.
    /// </summary>
    Task InsertAsync(ClickHouseEventRow row, CancellationToken cancellationToken = default);
}
