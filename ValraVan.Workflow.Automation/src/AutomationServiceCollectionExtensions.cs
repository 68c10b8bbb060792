using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using ValraVan.Predicates;
using ValraVan.Workflow.Application;

namespace ValraVan.Workflow.Automation;

/// <summary>Service-collection registrations for the workflow automation edge: rule dispatch, bus subscribers, sweepers and the read model.</summary>
public static class AutomationServiceCollectionExtensions
{
    /// <summary>The scoped <see cref="AutomationRuleDispatcher"/> and its lifecycle-event bus subscriber.</summary>
    public static IServiceCollection AddAutomationRuleDispatcher(this IServiceCollection services)
    {
        services.AddPredicateCore();
        services.TryAddScoped<AutomationRuleDispatcher>();
        return services.AddHostedService<AutomationRuleBusSubscriber>();
    }

    /// <summary>Resumes suspended cases from <c>ApprovalDecided</c> messages.</summary>
    public static IServiceCollection AddProcessResumeSubscriber(this IServiceCollection services)
        => services.AddHostedService<WorkflowResumeBusSubscriber>();

    /// <summary>Starts approval-decision rules' cases from <c>ApprovalDecided</c> messages.</summary>
    public static IServiceCollection AddAutomationApprovalSubscriber(this IServiceCollection services)
        => services.AddHostedService<AutomationApprovalBusSubscriber>();

    /// <summary>The backstop that resumes suspended cases whose wait has resolved.</summary>
    public static IServiceCollection AddSuspendedCaseSweeper(this IServiceCollection services)
        => services.AddHostedService<SuspendedWorkflowSweeper>();

    /// <summary>The ticker that fires due schedule rules.</summary>
    public static IServiceCollection AddScheduleSweeper(this IServiceCollection services)
        => services.AddHostedService<ScheduleSweeper>();

    /// <summary>The case read model: bus projection plus a rebuild at start when it is empty.</summary>
    public static IServiceCollection AddCaseReadModel(this IServiceCollection services)
    {
        services.TryAddScoped<WorkflowReadModelRebuilder>();
        services.AddHostedService<WorkflowReadModelProjection>();
        return services.AddHostedService<WorkflowReadModelStartupRebuild>();
    }
}
