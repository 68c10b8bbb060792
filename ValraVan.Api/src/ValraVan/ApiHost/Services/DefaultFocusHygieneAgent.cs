/*
 * Runs default-focus hygiene once a day: the loop sleeps until the configured local hour and, if
 * enabled at that moment, makes one pass. A pass resolves the workspace tenant, its registered
 * default-focus owners and the hygiene processor from a new scope. It processes each owner with
 * the same timestamp and sums the suggestions they emit. Options are read through the monitor at
 * each wait and pass, so changes apply from the next one.
 */
using Microsoft.Extensions.Options;
using ValraVan.Application.Abstractions.Focus;
using ValraVan.Application.Abstractions.MultiTenant;
using ValraVan.Application.Focus;

namespace ValraVan.Api.Services;

/// <summary>
/// Runs default-focus hygiene once a day at <c>Focus:Hygiene:RunHourLocal</c> (in its time zone)
/// for every owner of a default focus in the workspace tenant; off unless <c>Enabled</c>.
/// </summary>
public sealed class DefaultFocusHygieneAgent : BackgroundService
{
    private readonly IServiceScopeFactory _scopes;
    private readonly IOptionsMonitor<DefaultFocusHygieneOptions> _options;
    private readonly TimeProvider _time;
    private readonly ILogger<DefaultFocusHygieneAgent> _logger;

    public DefaultFocusHygieneAgent(
        IServiceScopeFactory scopes, IOptionsMonitor<DefaultFocusHygieneOptions> options,
        ILogger<DefaultFocusHygieneAgent> logger, TimeProvider? time = null)
    {
        _scopes = scopes;
        _options = options;
        _logger = logger;
        // The same TimeProvider drives both the clock and the delay, so an injected one controls
        // the whole schedule.
        _time = time ?? TimeProvider.System;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                await Task.Delay(UntilNextRun(_options.CurrentValue), _time, stoppingToken).ConfigureAwait(false);
                // Enabled is checked after the wait, so a disabled agent keeps waking daily
                // without doing any work.
                if (_options.CurrentValue.Enabled) await RunOnceAsync(stoppingToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
            {
                return;
            }
            catch (Exception ex)
            {
                // Any other failure, including a cancellation not caused by stopping, is logged,
                // and the loop goes on to compute its next wait.
                _logger.LogWarning(ex, "Default-focus hygiene pass failed; the next one runs tomorrow");
            }
        }
    }

    /// <summary>One pass over every owner; returns the number of suggestions emitted.</summary>
    public async Task<int> RunOnceAsync(CancellationToken ct)
    {
        await using var scope = _scopes.CreateAsyncScope();
        var tenantId = scope.ServiceProvider.GetRequiredService<IWorkspaceTenant>().TenantId;
        var owners = await scope.ServiceProvider.GetRequiredService<IDefaultFocusOwnerRegistry>()
            .ListOwnersAsync(tenantId, ct).ConfigureAwait(false);
        var processor = scope.ServiceProvider.GetRequiredService<DefaultFocusHygieneProcessor>();
        var options = _options.CurrentValue;
        var now = _time.GetUtcNow().UtcDateTime;

        var emitted = 0;
        foreach (var owner in owners)
        {
            try
            {
                emitted += await processor.ProcessOwnerAsync(tenantId, owner, options, now, ct).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Cancellation escapes this per-owner catch and ends the pass; other failures skip
                // only that owner.
                _logger.LogWarning(ex, "Default-focus hygiene failed for {User}", owner.UserId);
            }
        }

        _logger.LogInformation("Default-focus hygiene: {Count} suggestion(s) for {Owners} owner(s)", emitted, owners.Count);
        return emitted;
    }

    private TimeSpan UntilNextRun(DefaultFocusHygieneOptions options)
    {
        // An empty Timezone means the machine's local zone; an unknown id makes
        // FindSystemTimeZoneById throw.
        var zone = string.IsNullOrWhiteSpace(options.Timezone)
            ? TimeZoneInfo.Local
            : TimeZoneInfo.FindSystemTimeZoneById(options.Timezone);
        var nowUtc = _time.GetUtcNow();
        var local = TimeZoneInfo.ConvertTime(nowUtc, zone);
        // The hour is clamped to 0–23. With local time 14:30 and RunHourLocal 3, today's 03:00 has
        // passed, so the next run is tomorrow at 03:00, a wait of 12h30m.
        var next = new DateTimeOffset(local.Date.AddHours(Math.Clamp(options.RunHourLocal, 0, 23)), local.Offset);
        // Because of <=, a check made exactly at the run hour schedules the next day instead of a
        // zero wait.
        if (next <= local) next = next.AddDays(1);
        return next - local;
    }
}
