namespace ValraVan.Workflow.Automation;

using ValraVan.Application.Abstractions.Approval;
using ValraVan.Workflow.Abstractions;
using ValraVan.Workflow.Application;

using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

/// <summary>
/// Resumes suspended workflow cases once the
/// thing they were waiting on has resolved granularly.
///
/// <c>waitingRefId</c> on a
/// <see cref="SuspensionRecord"/> is EITHER an approval-request id
/// (signal/timer) OR the child workflow CaseId (call activity). This
/// sweeper resolves BOTH - it replaces the old approval-only behaviour
/// so a parent suspended on a call activity now resumes when its
/// child completes, with no bespoke store plumbing.
///
/// Per suspension:
/// - <b>Timer expiry</b> - a TIMER-triggered suspension carries
///   <see cref="SuspensionRecord.ExpiresAt"/>; once due it is resumed
///   with <see cref="ResumeDecision.Expired"/> so the engine
///   follows the expiry route. Checked FIRST (an overdue
///   timer needs no child/approval lookup).
/// - <b>Call activity</b> - when the suspension carries a child
///   <c>CaseId</c> that has reached a terminal child status, the
///   parent resumes with the matching decision (Approved on
///   <c>Completed</c>, Denied on <c>Failed</c>).
/// - <b>Approval / signal</b> - falls back to the approval-request
///   status (Approved/TimedOut/Rejected) as before.
///
/// Tenant-scope note: as with the WorkflowOutboxRelay, the sweeper
/// runs outside any request, so the <c>current_tenant_id</c>
/// Postgres session variable is never set and RLS hides every row -
/// single-tenant deployments are unaffected.
/// </summary>
public sealed class SuspendedWorkflowSweeper(
    IServiceScopeFactory scopes,
    ILogger<SuspendedWorkflowSweeper> logger) : BackgroundService
{
    private static readonly TimeSpan Interval = TimeSpan.FromMinutes(1);

    private readonly IServiceScopeFactory scopes = scopes;
    private readonly ILogger<SuspendedWorkflowSweeper> logger = logger;

    /// <summary>NOT public - <see cref="SuspensionRecord"/> is internal (Entities domain); a public API would leak it.</summary>
    internal async Task<int> SweepOnceAsync(IServiceProvider sp, CancellationToken ct)
    {
        var suspensions = sp.GetRequiredService<ISuspensionStore>();
        var approvals = sp.GetRequiredService<IApprovalRequestStore>();
        var engine = sp.GetRequiredService<WorkflowEngine>();
        // Falls back to the system clock when no TimeProvider is registered, so the expiry check
        // can be driven by an injected clock.
        var clock = sp.GetService<TimeProvider>() ?? TimeProvider.System;
        var resumed = 0;

        foreach (var sus in await suspensions.ListPendingAsync(ct).ConfigureAwait(false))
        {
            try
            {
                // Timer expiry (Phase L timer trigger).
                if (sus.ExpiresAt is { } expiresAt && clock.GetUtcNow() >= expiresAt)
                {
                    var timerAdvance = await engine
                        .ResumeAsync(sus.RequestId, ResumeDecision.Expired, ct)
                        .ConfigureAwait(false);
                    // A resume counts when the case moved on or suspended again on a later step;
                    // any other outcome is left uncounted.
                    if (timerAdvance.Advanced || timerAdvance.IsSuspended)
                    {
                        resumed++;
                    }

                    continue;
                }

                // Call activity: waiting on a CHILD WorkflowCase.
                // A non-null ChildCaseId (set by the engine at suspend)
                // resolves as a case lookup.
                if (sus.ChildCaseId is not null)
                {
                    // The read store is resolved only when a suspension has a child case, so
                    // sweeps with no call activities never request it.
                    var child = await sp.GetRequiredService<IWorkflowReadStore>()
                        .GetAsync(sus.ChildCaseId, ct).ConfigureAwait(false);
                    // A missing child case leaves the parent pending; it is looked up again on
                    // every later tick.
                    if (child is null)
                    {
                        continue;
                    }

                    // Only Completed and Failed are terminal here; any other status yields null
                    // and the parent keeps waiting.
                    var childDecision = child.Summary.Status switch
                    {
                        WorkflowStatus.Completed => ResumeDecision.Approved,
                        WorkflowStatus.Failed => ResumeDecision.Denied,
                        _ => (ResumeDecision?)null, // child still running
                    };
                    if (childDecision is not { } d)
                    {
                        continue;
                    }

                    var childAdvance = await engine.ResumeAsync(sus.RequestId, d, ct).ConfigureAwait(false);
                    if (childAdvance.Advanced || childAdvance.IsSuspended)
                    {
                        resumed++;
                    }

                    continue;
                }

                // Approval / signal: refId is an ApprovalRequestId, or
                // absent for a fact-driven wait resolved by the
                // expiry/completion paths above.
                var request = await approvals.GetAsync(sus.RequestId, ct).ConfigureAwait(false);
                if (request is null)
                {
                    continue;
                }

                // TimedOut maps to Expired, so an approval that timed out takes the same route
                // as an expired timer.
                var decision = request.Status switch
                {
                    ApprovalStatus.Approved => ResumeDecision.Approved,
                    ApprovalStatus.TimedOut => ResumeDecision.Expired,
                    ApprovalStatus.Rejected => ResumeDecision.Denied,
                    _ => (ResumeDecision?)null,
                };
                if (decision is not { } approvalDecision)
                {
                    continue;
                }

                var advance = await engine.ResumeAsync(sus.RequestId, approvalDecision, ct).ConfigureAwait(false);
                if (advance.Advanced || advance.IsSuspended)
                {
                    resumed++;
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception ex)
            {
                this.logger.LogError(
                    ex, "SuspendedWorkflowSweeper: item {RequestId} failed; skipping, next tick retries", sus.RequestId);
            }
        }

        if (resumed > 0)
        {
            this.logger.LogInformation("SuspendedWorkflowSweeper resumed {Count} case(s)", resumed);
        }

        // Returns the number of cases counted as resumed in this pass; zero also when nothing was
        // pending.
        return resumed;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // This delay is outside any try, so a shutdown during startup ends ExecuteAsync by
        // throwing OperationCanceledException rather than by a clean return.
        await Task.Delay(TimeSpan.FromSeconds(20), stoppingToken).ConfigureAwait(false);
        while (!stoppingToken.IsCancellationRequested)
        {
            // The scope spans one sweep, so every store and the engine used in a pass share the
            // same scoped instances and are disposed before the wait.
            using (var scope = this.scopes.CreateScope())
            {
                try
                {
                    await this.SweepOnceAsync(scope.ServiceProvider, stoppingToken).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
                {
                    break;
                }
                catch (Exception ex)
                {
                    this.logger.LogError(ex, "SuspendedWorkflowSweeper: sweep threw; will retry next interval");
                }
            }

            try
            {
                // The wait starts after the sweep ends, so a slow sweep pushes back the next one
                // rather than overlapping it.
                await Task.Delay(Interval, stoppingToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }
}
