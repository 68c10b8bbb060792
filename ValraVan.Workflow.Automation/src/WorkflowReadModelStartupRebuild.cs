/*
 * Runs once at host startup: opens a DI scope, asks the read-model writer whether it holds any
 * rows, and only when it is empty resolves WorkflowReadModelRebuilder to replay cases from the
 * event store. Cancellation ends the run quietly, and any other exception is logged instead of
 * escaping ExecuteAsync.
 */
using ValraVan.Workflow.Abstractions;
using ValraVan.Workflow.Application;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace ValraVan.Workflow.Automation;

/// <summary>
/// Populates the <see cref="WorkflowInstance"/> read model from the event store
/// when the host comes up against an empty read model.
///
/// The rebuild is skipped when the read model already has rows.
/// </summary>
public sealed class WorkflowReadModelStartupRebuild : BackgroundService
{
    private IServiceScopeFactory scopes;
    private ILogger<WorkflowReadModelStartupRebuild> log;

    public WorkflowReadModelStartupRebuild(IServiceScopeFactory scopes, ILogger<WorkflowReadModelStartupRebuild> logger)
    {
        IServiceScopeFactory serviceScopeFactory = scopes;
        this.scopes = serviceScopeFactory;
        ILogger<WorkflowReadModelStartupRebuild> logger2 = logger;
        this.log = logger2;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            using IServiceScope scope = this.scopes.CreateScope();
            IWorkflowReadModelWriter writer = scope.ServiceProvider.GetRequiredService<IWorkflowReadModelWriter>();
            // A single existing row is enough to skip the rebuild entirely; there is no partial
            // top-up.
            if (!await writer.IsEmptyAsync(stoppingToken).ConfigureAwait(false))
            {
                return;
            }
            WorkflowReadModelRebuilder rebuilder = scope.ServiceProvider.GetRequiredService<WorkflowReadModelRebuilder>();
            WorkflowRebuildResult result = await rebuilder.RebuildAsync(stoppingToken).ConfigureAwait(false);
            // A rebuild that projects zero cases, as when the event store is empty too, finishes
            // without a log line.
            if (result.Projected > 0)
            {
                this.log.LogInformation("WorkflowInstance read model was empty — rebuilt {Projected} case(s) from the event store", result.Projected);
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception)
        {
            // The exception is logged and not rethrown, so the service completes normally and the
            // host keeps running with whatever rows exist.
            this.log.LogError(exception, "WorkflowInstance read model startup rebuild failed — the case list may be incomplete");
        }
    }
}
