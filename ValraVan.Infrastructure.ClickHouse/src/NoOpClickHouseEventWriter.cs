using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace ValraVan.Infrastructure.ClickHouse;

/// <summary>
/// Fallback writer registered when no ClickHouse connection string is configured.
/// Lets the event bus + projectors run cleanly in dev without a ClickHouse instance.
/// </summary>
internal sealed class NoOpClickHouseEventWriter : IClickHouseEventWriter
{
    private readonly ILogger<NoOpClickHouseEventWriter> _logger;

    public NoOpClickHouseEventWriter(ILogger<NoOpClickHouseEventWriter> logger)
    {
        _logger = logger;
    }

    public Task InsertAsync(ClickHouseEventRow row, CancellationToken cancellationToken = default)
    {
        // Logged at Debug, with only tenant and event id.
        _logger.LogDebug("ClickHouse writer is a no-op (ConnectionString not configured); dropping row tenant={Tenant} event={EventId}", row.TenantId, row.EventId);
        // Returns completed without awaiting or checking cancellation, so projectors continue as
        // if the row were stored.
        return Task.CompletedTask;
    }
}
