/*
 * Turns ApprovalDecided messages from the bus into workflow resumes. ExecuteAsync waits five
 * seconds, then subscribes on the process-resume queue. For each message it creates a DI scope and
 * calls HandleAsync, which maps the status string to a ResumeDecision and passes it with the
 * request id to WorkflowEngine.ResumeAsync. Failures other than cancellation are logged per
 * message and swallowed, and on shutdown the subscription is removed.
 */
using Dispatch.IO;
using ValraVan.Application.Abstractions.Approval;
using ValraVan.Workflow.Abstractions;
using ValraVan.Workflow.Application;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace ValraVan.Workflow.Automation;

/// <summary>
/// Subscribes to bus <c>ApprovalDecided</c> messages (via the Dispatch.IO library)
/// and resumes the matching suspended workflow via
/// <see cref="WorkflowEngine.ResumeAsync"/>.
///
/// The handler only updates state; it publishes no outgoing event.
/// </summary>
public sealed class WorkflowResumeBusSubscriber : BackgroundService
{
    public const string QueueName = "process-resume";

    private IEventBus bus;
    private IServiceScopeFactory scopes;
    private ILogger<WorkflowResumeBusSubscriber> log;

    public WorkflowResumeBusSubscriber(IEventBus bus, IServiceScopeFactory scopes, ILogger<WorkflowResumeBusSubscriber> logger)
    {
        IEventBus eventBus = bus;
        this.bus = eventBus;
        IServiceScopeFactory serviceScopeFactory = scopes;
        this.scopes = serviceScopeFactory;
        ILogger<WorkflowResumeBusSubscriber> logger2 = logger;
        this.log = logger2;
    }

    /// <summary>
    /// Matching is exact and case-sensitive: "approved" gives Approved, "expired" gives Expired,
    /// and anything else, such as "Approved", "rejected" or null, falls to Denied.
    /// </summary>
    public static ResumeDecision MapDecision(string status)
    {
        switch (status)
        {
            case "approved":
                return ResumeDecision.Approved;
            case "expired":
                return ResumeDecision.Expired;
            default:
                return ResumeDecision.Denied;
        }
    }

    internal async Task HandleAsync(ApprovalDecided evt, IServiceProvider sp, CancellationToken ct)
    {
        WorkflowEngine engine = sp.GetRequiredService<WorkflowEngine>();
        WorkflowAdvanceResult result = await engine.ResumeAsync(evt.RequestId, MapDecision(evt.Status), ct).ConfigureAwait(false);
        // Logs only when the engine reports progress or that the workflow is still suspended; any
        // other result passes silently.
        if (result.Advanced || result.IsSuspended)
        {
            this.log.LogInformation("WorkflowResumeBusSubscriber: resumed {RequestId} ({Status})", evt.RequestId, evt.Status);
        }
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        this.log.LogInformation("WorkflowResumeBusSubscriber starting (Dispatch.IO RabbitMQ)");
        // Subscribing is deferred by 5000 ms after start; the delay honours stoppingToken.
        await Task.Delay(5000, stoppingToken).ConfigureAwait(false);
        ISubscription subscription = await this.bus.SubscribeAsync<ApprovalDecided>(async delegate ( ApprovalDecided evt, CancellationToken ct)
        {
            using IServiceScope scope = this.scopes.CreateScope();
            try
            {
                await HandleAsync(evt, scope.ServiceProvider, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // Cancellation is rethrown so it propagates out of the handler instead of being
                // logged as a failure.
                throw;
            }
            catch (Exception exception)
            {
                // Any other exception is logged with the request id and swallowed, so the handler
                // returns normally for that message.
                this.log.LogError(exception, "WorkflowResumeBusSubscriber: resume threw for {RequestId}; sweeper will recover", evt.RequestId);
            }
        }, new SubscriptionOptions
        {
            QueueName = "process-resume"
        }, stoppingToken).ConfigureAwait(false);
        this.log.LogInformation("WorkflowResumeBusSubscriber subscribed (id: {SubId})", subscription.SubscriptionId);
        try
        {
            await Task.Delay(-1, stoppingToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            // Unsubscribes with CancellationToken.None because stoppingToken has already fired by
            // the time this runs.
            await subscription.UnsubscribeAsync(CancellationToken.None).ConfigureAwait(false);
        }
    }
}
