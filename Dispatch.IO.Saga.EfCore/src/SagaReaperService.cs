/*
 * Runs the saga reaper once at startup and then on each tick of a periodic timer. It records when
 * the last pass succeeded and the exception of the last failed pass, which SagaReaperHealthCheck
 * reads. A failed pass is logged and kept but does not stop the loop. Cancelling the stopping
 * token ends the loop, whether during a pass or while waiting for the next tick.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Dispatch.IO.Saga.EfCore;

/// <summary>Hosted worker that runs the <see cref="ISagaReaper"/> every <see cref="SagaReaperOptions.Interval"/>.</summary>
public sealed partial class SagaReaperService : BackgroundService
{
    private readonly ISagaReaper _reaper;
    private readonly SagaReaperOptions _options;
    private readonly ILogger<SagaReaperService> _logger;

    /// <summary>Initializes a new instance of the <see cref="SagaReaperService"/> class.</summary>
    public SagaReaperService(ISagaReaper reaper, SagaReaperOptions options, ILogger<SagaReaperService> logger)
    {
        _reaper = reaper;
        _options = options;
        _logger = logger;
    }

    /// <summary>When the last pass succeeded; <c>null</c> before the first.</summary>
    public DateTimeOffset? LastSuccessAt { get; private set; }

    /// <summary>The failure of the last pass; <c>null</c> when it succeeded.</summary>
    public Exception? LastError { get; private set; }

    /// <inheritdoc />
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        using var timer = new PeriodicTimer(_options.Interval);
        // A do-while, so the first pass runs immediately instead of one Interval after start.
        do
        {
            // The filter lets OperationCanceledException out of ExecuteAsync, so stopping ends the
            // service in the middle of a pass.
            try
            {
                var removed = await _reaper.ReapAsync(stoppingToken).ConfigureAwait(false);
                LastSuccessAt = DateTimeOffset.UtcNow;
                // Clearing the error on success lets the health check report healthy again after a
                // failure. While later passes fail, LastSuccessAt keeps the time of the earlier
                // success.
                LastError = null;
                LogReaped(removed);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                LastError = ex;
                LogFailed(ex);
            }
        }
        while (await WaitAsync(timer, stoppingToken).ConfigureAwait(false));
    }

    private static async Task<bool> WaitAsync(PeriodicTimer timer, CancellationToken ct)
    {
        try
        {
            // WaitForNextTickAsync returns false once the timer is disposed. Cancellation is
            // turned into false as well, so the do-while exits without throwing.
            return await timer.WaitForNextTickAsync(ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            return false;
        }
    }

    [LoggerMessage(Level = LogLevel.Debug, Message = "Saga reaper removed {Count} rows.")]
    private partial void LogReaped(int count);

    [LoggerMessage(Level = LogLevel.Error, Message = "Saga reaper pass failed.")]
    private partial void LogFailed(Exception ex);
}
