using ValraVan.Application.Abstractions.Heartbeat;
using ValraVan.Inbox.Contracts;

using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace ValraVan.Application.Heartbeat;

/// <summary>
/// Background service that emits a heartbeat pulse after each activity window
/// closes. Cadence and the enabled switch come from the live triage runtime when one is
/// registered, otherwise from the boot options.
/// </summary>
public sealed class HeartbeatPulseService : BackgroundService
{
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly HeartbeatTriageOptions _boot;
    private readonly IHeartbeatTriageRuntime? _runtime;
    private readonly ILogger<HeartbeatPulseService> _logger;
    private bool _reportedDisabled;
    // Wait used while the interval is zero or negative: the options' default interval.
    private static readonly int IdlePulseIntervalSeconds = new HeartbeatTriageOptions().PulseIntervalSeconds;

    public HeartbeatPulseService(
        IServiceScopeFactory scopeFactory,
        IOptions<HeartbeatTriageOptions> options,
        ILogger<HeartbeatPulseService> logger,
        IHeartbeatTriageRuntime? runtime = null)
    {
        _scopeFactory = scopeFactory;
        _boot = options.Value;
        _runtime = runtime;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // The first delay is taken from the runtime or boot options before the loop; later ticks
        // re-read the runtime each time.
        var effective = _runtime is null ? _boot : (await _runtime.GetAsync(stoppingToken).ConfigureAwait(false)).Options;
        var delay = TimeSpan.FromSeconds(effective.PulseIntervalSeconds > 0 ? effective.PulseIntervalSeconds : IdlePulseIntervalSeconds);
        var activityWindow = TimeSpan.FromSeconds(effective.ActivityWindowSeconds);

        while (!stoppingToken.IsCancellationRequested)
        {
            // Waits before the first pulse, so nothing is published at start-up.
            await Task.Delay(delay, stoppingToken).ConfigureAwait(false);

            // Without a runtime the boot values stay fixed for the service lifetime.
            effective = _runtime is null ? effective : (await _runtime.GetAsync(stoppingToken).ConfigureAwait(false)).Options;
            delay = TimeSpan.FromSeconds(effective.PulseIntervalSeconds > 0 ? effective.PulseIntervalSeconds : IdlePulseIntervalSeconds);
            activityWindow = TimeSpan.FromSeconds(effective.ActivityWindowSeconds);

            // The disabled message is logged once per disabled stretch; _reportedDisabled resets
            // after the next enabled tick.
            if (!effective.Enabled)
            {
                if (!_reportedDisabled)
                {
                    _logger.LogInformation("HeartbeatPulseService disabled — pulse idle");
                    _reportedDisabled = true;
                }
                continue;
            }
            // A non-positive interval skips publishing; the next Task.Delay then waits the idle
            // interval instead.
            if (effective.PulseIntervalSeconds <= 0) continue;
            _reportedDisabled = false;

            using var scope = _scopeFactory.CreateScope();
            var publisher = scope.ServiceProvider
                .GetRequiredService<IHeartbeatPulsePublisher>();
            // Receives the activity window from the same tick's settings as the next delay. A failed
            // pulse is logged and the next tick tries again.
            try
            {
                await publisher.PublishPulseAsync(activityWindow, stoppingToken).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not OperationCanceledException || !stoppingToken.IsCancellationRequested)
            {
                _logger.LogWarning(ex, "Heartbeat pulse failed; the next tick tries again");
            }
        }
    }
}
