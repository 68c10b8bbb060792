using Dispatch.IO.Saga.EfCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using ValraVan.Predicates;
using ValraVan.Saga;
using ValraVan.Workflow.Abstractions;
using ValraVan.Workflow.Abstractions.Execution;
using ValraVan.Workflow.Abstractions.Sagas;
using ValraVan.Workflow.Application;

namespace ValraVan.Workflow.Infrastructure.Postgres;

/// <summary>Registration of the workflow engine core over <see cref="WorkflowDbContext"/>.</summary>
public static class ProcessCoreServiceCollectionExtensions
{
    /// <summary>
    /// Registers the workflow stores bound to <see cref="WorkflowDbContext"/> (which the host
    /// registers, with its factory), the durable interpreted-saga state, the saga step runner and the
    /// engine, starter and authoring services.
    /// </summary>
    public static IServiceCollection AddProcessCore(this IServiceCollection services)
    {
        ArgumentNullException.ThrowIfNull(services);

        // Before AddInterpretedSaga, whose TryAdd would otherwise settle on the in-memory state store.
        services.AddDispatchSagaEfCoreState<WorkflowDbContext, InterpretedSagaState>();
        services.AddInterpretedSaga();
        services.AddPredicateCore();

        services.TryAddScoped<ISuspensionStore, PostgresSuspensionStore>();
        services.TryAddScoped<PostgresWorkflowReadStore>();
        services.TryAddScoped<IWorkflowReadStore>(sp => sp.GetRequiredService<PostgresWorkflowReadStore>());
        services.TryAddScoped<IWorkflowReadModelWriter>(sp => sp.GetRequiredService<PostgresWorkflowReadStore>());
        services.TryAddSingleton<IWorkflowDefinitionStore, PostgresWorkflowDefinitionStore>();
        services.TryAddScoped<IAutomationRuleStore, PostgresAutomationRuleStore>();
        services.TryAddScoped<IInterpretedSagaReadStore, PostgresInterpretedSagaReadStore>();

        services.TryAddScoped<IWorkflowInstanceRepository, EventSourcedWorkflowInstanceRepository>();
        services.TryAddScoped<WorkflowEffectExecutor>();
        services.TryAddScoped<WorkflowEngine>();
        services.TryAddScoped<IWorkflowStarter, WorkflowStarter>();
        services.TryAddScoped<ISubprocessStarter, WorkflowSubprocessStarter>();
        services.TryAddScoped<WorkflowDefinitionAuthoringService>();
        return services;
    }
}
