/*
 * Projects workflow events from the bus into the read model. ExecuteAsync registers one
 * subscription per workflow event type, all sharing one queue name and routing key, then waits
 * until the host stops and unsubscribes each one. Every handler funnels into ProjectAsync with
 * only the event's workflow id and timestamp. ProjectAsync opens a fresh DI scope, reloads the
 * aggregate from the repository, maps it through WorkflowProjector and upserts the row, so events
 * act as triggers rather than as the data written.
 */
using Dispatch.IO;
using ValraVan.Workflow.Abstractions;
using ValraVan.Workflow.Application;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace ValraVan.Workflow.Automation;

/// <summary>
/// Keeps the <see cref="WorkflowInstance"/> read model current by projecting every
/// workflow state change off the Dispatch bus.
///
/// Subscribes to every <c>workflow.*.*</c> routing key and reloads the aggregate on
/// each event instead of trusting the event's own fields, so projecting the same
/// state twice gives the same row.
/// </summary>
public sealed class WorkflowReadModelProjection : BackgroundService
{
    /// <summary>
    /// Queue name for all eight subscriptions; SubscribeAsync repeats the same literal instead of
    /// reading this constant, so the two must be changed together.
    /// </summary>
    public const string QueueName = "case-read-model";

    private IEventBus bus;
    private IServiceScopeFactory scopes;
    private ILogger<WorkflowReadModelProjection> log;

    public WorkflowReadModelProjection(IEventBus bus, IServiceScopeFactory scopes, ILogger<WorkflowReadModelProjection> logger)
    {
        IEventBus eventBus = bus;
        this.bus = eventBus;
        IServiceScopeFactory serviceScopeFactory = scopes;
        this.scopes = serviceScopeFactory;
        ILogger<WorkflowReadModelProjection> logger2 = logger;
        this.log = logger2;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Subscriptions are awaited one at a time, and this list is what the finally block walks
        // to unsubscribe.
        List<ISubscription> subscriptions = new List<ISubscription>();
        subscriptions.Add(await SubscribeAsync<WorkflowStarted>(stoppingToken).ConfigureAwait(false));
        subscriptions.Add(await SubscribeAsync<TokenMoved>(stoppingToken).ConfigureAwait(false));
        subscriptions.Add(await SubscribeAsync<TokenSplit>(stoppingToken).ConfigureAwait(false));
        subscriptions.Add(await SubscribeAsync<TokensJoined>(stoppingToken).ConfigureAwait(false));
        subscriptions.Add(await SubscribeAsync<TokenCancelled>(stoppingToken).ConfigureAwait(false));
        subscriptions.Add(await SubscribeAsync<TokenSuspended>(stoppingToken).ConfigureAwait(false));
        subscriptions.Add(await SubscribeAsync<TokenResumed>(stoppingToken).ConfigureAwait(false));
        subscriptions.Add(await SubscribeAsync<WorkflowFailed>(stoppingToken).ConfigureAwait(false));
        List<ISubscription> subbed = subscriptions;
        this.log.LogInformation("WorkflowReadModelProjection subscribed on {RoutingKey}", "workflow.*.*");
        try
        {
            // The infinite delay parks the service until stoppingToken fires; the resulting
            // cancellation is swallowed so shutdown moves on to cleanup.
            await Task.Delay(-1, stoppingToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            foreach (ISubscription item in subbed)
            {
                // CancellationToken.None is passed because stoppingToken is already cancelled here
                // and would abort each unsubscribe.
                await item.UnsubscribeAsync(CancellationToken.None).ConfigureAwait(false);
            }
        }
    }

    private Task<ISubscription> SubscribeAsync<T>(CancellationToken ct) where T : WorkflowEvent
    {
        // The handler ignores every event field except WorkflowId and OccurredAt, so all eight
        // event types take the same projection path.
        return this.bus.SubscribeAsync<T>((T e, CancellationToken inner) => ProjectAsync(e.WorkflowId, e.OccurredAt, inner), new SubscriptionOptions
        {
            QueueName = "case-read-model",
            RoutingKey = "workflow.*.*"
        }, ct);
    }

    internal async Task ProjectAsync(string caseId, DateTime occurredAt, CancellationToken ct)
    {
        using IServiceScope scope = this.scopes.CreateScope();
        IWorkflowInstanceRepository repository = scope.ServiceProvider.GetRequiredService<IWorkflowInstanceRepository>();
        IWorkflowReadModelWriter writer = scope.ServiceProvider.GetRequiredService<IWorkflowReadModelWriter>();
        WorkflowInstance? instance = await repository.LoadAsync(caseId, ct).ConfigureAwait(false);
        // A null load means the repository has no stream for the id; the event is logged and
        // dropped rather than writing an empty row.
        if (instance == null)
        {
            this.log.LogWarning("WorkflowInstance {WorkflowId} was announced on the bus but has no stream — read model not updated", caseId);
            return;
        }
        // GetService, unlike GetRequiredService, returns null when no ITenantAliases is
        // registered, and the projector then receives that null.
        ITenantAliases? tenants = scope.ServiceProvider.GetService<ITenantAliases>();
        // occurredAt comes from the event rather than from the clock at projection time.
        await writer.UpsertAsync(global::ValraVan.Workflow.Application.WorkflowProjector.Project(instance, occurredAt, tenants), ct).ConfigureAwait(false);
    }
}
