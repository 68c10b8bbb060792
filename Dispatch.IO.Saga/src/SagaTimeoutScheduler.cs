/*
 * Polls the timeout store for timeouts due now, up to BatchSize at a time, and delivers each
 * claimed timeout to the saga coordinator. A failed delivery is logged and skipped, and this loop
 * does not retry it. After a full batch the loop polls again at once; otherwise it waits
 * PollInterval. Cancellation during the wait ends the loop.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Dispatch.IO.Saga;

/// <summary>Hosted worker that claims due saga timeouts and hands them to the coordinator.</summary>
internal sealed partial class SagaTimeoutScheduler : BackgroundService
{
    private readonly ISagaTimeoutStore _store;
    private readonly ISagaCoordinator _coordinator;
    private readonly SagaSchedulerOptions _options;
    private readonly ILogger<SagaTimeoutScheduler> _logger;

    public SagaTimeoutScheduler(ISagaTimeoutStore store, ISagaCoordinator coordinator,
        SagaSchedulerOptions options, ILogger<SagaTimeoutScheduler> logger)
    {
        _store = store;
        _coordinator = coordinator;
        _options = options;
        _logger = logger;
    }

    /// <summary>Claims and delivers every timeout due now; returns how many were claimed.</summary>
    public async Task<int> PollOnceAsync(CancellationToken ct)
    {
        // Claiming takes the timeouts from the store, and nothing here schedules a failed one
        // again.
        var due = await _store.ClaimDueAsync(DateTimeOffset.UtcNow, _options.BatchSize, ct).ConfigureAwait(false);
        foreach (var timeout in due)
        {
            // Catching per timeout keeps one failing delivery from stopping the rest of the batch.
            // Cancellation is still let through.
            try
            {
                await _coordinator.DeliverTimeoutAsync(timeout, ct).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                LogDeliveryFailed(ex, timeout.SagaName, timeout.CorrelationId);
            }
        }
        // The claimed count, not the delivered count, so failed deliveries still make up a full
        // batch.
        return due.Count;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            // An OperationCanceledException from the poll is not caught here and ends
            // ExecuteAsync.
            try
            {
                // A full batch means more may be due, so poll again without waiting.
                if (await PollOnceAsync(stoppingToken).ConfigureAwait(false) >= _options.BatchSize)
                    continue;
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                LogPollFailed(ex);
            }

            try
            {
                // With BatchSize 100, a poll that claims 100 loops back immediately, while one
                // that claims 99 waits here. A failed poll also waits, so a failing store is not
                // polled in a tight loop.
                await Task.Delay(_options.PollInterval, stoppingToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                return;
            }
        }
    }

    [LoggerMessage(Level = LogLevel.Error, Message = "Delivering a timeout to saga '{SagaName}' (correlation '{CorrelationId}') failed.")]
    private partial void LogDeliveryFailed(Exception ex, string sagaName, string correlationId);

    [LoggerMessage(Level = LogLevel.Error, Message = "Claiming due saga timeouts failed.")]
    private partial void LogPollFailed(Exception ex);
}
