using Dispatch.IO;
using ValraVan.Storage.EfCore;

using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace ValraVan.Infrastructure.Inbox;

/// <summary>
/// Retention for inbox signals — the audit trail.
///
/// <list type="bullet">
///   <item><b>Silent events</b> — events without an item, aged out.</item>
///   <item><b>Delivered outbox</b> — acknowledged deliveries aged out.
///     Unacknowledged ones are kept however old.</item>
/// </list>
///
/// <para>
/// <b>Items are never pruned</b> here.
/// </para>
/// </summary>
public sealed class InboxAuditCleanupService : BackgroundService
{
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly InboxAuditCleanupOptions _options;
    private readonly ILogger<InboxAuditCleanupService> _logger;

    public InboxAuditCleanupService(
        IServiceScopeFactory scopeFactory,
        IOptions<InboxAuditCleanupOptions> options,
        ILogger<InboxAuditCleanupService> logger)
    {
        _scopeFactory = scopeFactory;
        _options = options.Value;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // When disabled, ExecuteAsync ends at once and no sweep is ever scheduled. The host itself
        // keeps running.
        if (!_options.Enabled)
        {
            return;
        }

        // Let the host finish booting before the first sweep.
        try
        {
            await Task.Delay(
                TimeSpan.FromMinutes(_options.StartupDelayMinutes),
                stoppingToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // A shutdown during the startup delay ends the service quietly.
            return;
        }

        // The interval is clamped to at least one hour, so an IntervalHours of 0 or less gives 1h.
        // PeriodicTimer rejects a non-positive period.
        var interval = TimeSpan.FromHours(Math.Max(1, _options.IntervalHours));
        using var timer = new PeriodicTimer(interval);

        // The first tick comes one full interval after the delay. With the defaults, the first
        // sweep runs 5 minutes plus 24 hours after start.
        while (await timer.WaitForNextTickAsync(stoppingToken).ConfigureAwait(false))
        {
            await RunOnceAsync(stoppingToken).ConfigureAwait(false);
        }
    }

    private async Task RunOnceAsync(CancellationToken ct)
    {
        try
        {
            await using var scope = _scopeFactory.CreateAsyncScope();
            var factory = scope.ServiceProvider.GetRequiredService<IDbContextFactory<ValraVanDbContext>>();
            await using var db = await factory.CreateDbContextAsync(ct).ConfigureAwait(false);

            // --- Silent events: no item behind them, and old ---
            var silentBefore = DateTime.UtcNow.AddDays(-_options.SilentEventsRetentionDays);
            // This is a set-based delete run in the database: no rows are loaded or tracked, and
            // the count comes back. With the default 30 days, events more than 30 days older than
            // the sweep go.
            var eventsPruned = await db.SilentEvents
                .Where(e => e.ClassifiedAt < silentBefore)
                .ExecuteDeleteAsync(ct).ConfigureAwait(false);

            // --- Delivered outbox rows: acknowledged and old ---
            var outboxBefore = DateTimeOffset.UtcNow.AddDays(-_options.DispatchedOutboxRetentionDays);
            // Only rows in the Dispatched state go; failed or pending ones are kept however old.
            var outboxPruned = await db.Set<OutboxEntry>()
                .Where(o =>
                    o.Status == EntryStatus.Dispatched &&
                    o.DispatchedAt != null &&
                    o.DispatchedAt < outboxBefore)
                .ExecuteDeleteAsync(ct).ConfigureAwait(false);

            _logger.LogInformation(
                "Inbox audit cleanup: {Events} silent events (older than {SilentDays}d), {Outbox} delivered outbox rows (older than {OutboxDays}d)",
                eventsPruned, _options.SilentEventsRetentionDays,
                outboxPruned, _options.DispatchedOutboxRetentionDays);
        }
        catch (Exception ex)
        {
            // Catching everything keeps the timer loop alive, so a failed sweep is simply tried
            // again on the next tick.
            _logger.LogError(ex, "Inbox audit cleanup failed — will retry next interval");
        }
    }
}
