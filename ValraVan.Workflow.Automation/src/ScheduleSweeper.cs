namespace ValraVan.Workflow.Automation;

using ValraVan.Application.Abstractions.MultiTenant;

using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

/// <summary>
/// Phase L - ticks the automation-rule <b>schedule trigger</b>. Once
/// per interval it asks <see cref="AutomationRuleDispatcher"/> to
/// start a case for every schedule-enabled rule that is <i>due</i>
/// (interval elapsed since its last run). Mirrors
/// <c>SuspendedWorkflowSweeper</c> / <c>WorkflowOutboxRelay</c>:
/// resolves per-tick from a scope (the dispatcher takes scoped
/// dependencies + <see cref="IWorkspaceTenant"/>), swallows-and-logs
/// so one bad tick never kills the loop, and stops cleanly on
/// shutdown.
/// </summary>
public sealed class ScheduleSweeper(
    IServiceScopeFactory scopes,
    IWorkspaceTenant workspace,
    ILogger<ScheduleSweeper> logger) : BackgroundService
{
    /// <summary>
    /// The first sweep runs right after StartupDelay, then every Interval: with these values, at
    /// about 20s, 50s, 80s.
    /// </summary>
    private static readonly TimeSpan Interval = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan StartupDelay = TimeSpan.FromSeconds(20);

    private readonly IServiceScopeFactory scopes = scopes;
    private readonly IWorkspaceTenant workspace = workspace;
    private readonly ILogger<ScheduleSweeper> logger = logger;

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // The tenant is read once at startup, so a workspace with no tenant never sweeps for the
        // life of the host; every tick dispatches for this same tenant.
        var tenant = this.workspace.TenantId;
        if (string.IsNullOrWhiteSpace(tenant))
        {
            this.logger.LogWarning(
                "ScheduleSweeper: no workspace tenant — time-triggered automation rules will NOT fire");
            return;
        }

        try
        {
            await Task.Delay(StartupDelay, stoppingToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            return;
        }

        this.logger.LogInformation(
            "ScheduleSweeper active for tenant {Tenant}, checking every {Interval}",
            tenant,
            Interval);

        using var timer = new PeriodicTimer(Interval);
        while (true)
        {
            try
            {
                // A fresh scope per tick means scoped dependencies of the dispatcher never outlive
                // one sweep.
                using var scope = this.scopes.CreateScope();
                var dispatcher = scope.ServiceProvider.GetRequiredService<AutomationRuleDispatcher>();
                // The current UTC time is passed in so the dispatcher judges which rules are due
                // against a single instant per tick.
                var started = await dispatcher.DispatchScheduleAsync(
                        tenant, DateTimeOffset.UtcNow, stoppingToken)
                    .ConfigureAwait(false);
                if (started > 0)
                {
                    this.logger.LogInformation("ScheduleSweeper started {Count} case(s)", started);
                }
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
            {
                return;
            }
            catch (Exception ex)
            {
                this.logger.LogError(ex, "ScheduleSweeper: sweep failed; retrying on the next tick");
            }

            // WaitForNextTickAsync returns false once the timer is disposed; cancellation surfaces
            // as an exception that escapes the loop, since the catches above do not cover this
            // line.
            if (!await timer.WaitForNextTickAsync(stoppingToken).ConfigureAwait(false))
            {
                return;
            }
        }
    }
}
