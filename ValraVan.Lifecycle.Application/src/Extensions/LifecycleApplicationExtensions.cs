using ValraVan.CollectiveOps.Abstractions;
using ValraVan.Lifecycle.Abstractions;
using ValraVan.Predicates;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace ValraVan.Lifecycle.Application.Extensions;

public static class LifecycleApplicationExtensions
{
    /// <summary>
    /// Must run before any lookup of lifecycle services. Repeat calls add duplicate registrations
    /// for everything except the evaluator.
    /// </summary>
    public static IServiceCollection AddLifecycleEngine(this IServiceCollection services)
    {
        // The predicate value/condition evaluators.
        services.AddPredicateCore();

        // Scoped: a per-scope adapter registry instance.
        services.AddScoped<IEntityLifecycleAdapterRegistry, EntityLifecycleAdapterRegistry>();

        // The shape store: code schemes are resolved through this store.
        services.AddSingleton<CodeLifecycleSchemeStore>();
        // The interface resolves to the same singleton as the concrete store, so both share one
        // instance.
        services.AddSingleton<ILifecycleSchemeStore>(sp => sp.GetRequiredService<CodeLifecycleSchemeStore>());
        services.AddScoped<LifecycleSchemeAuthoringService>();

        // The lifecycle's collective-op contributions: the action driver and the candidate source.
        services.AddScoped<ICollectiveActionDriver, LifecycleActionDriver>();
        // These are added, not tried, so other modules' drivers and candidate sources are resolved
        // alongside these.
        services.AddScoped<ICollectiveOpCandidateSource, LifecycleCollectiveOpCandidateSource>();

        // Predicate trees evaluate via NRecoPredicateEvaluator unless another evaluator is registered.
        services.TryAddSingleton<IPredicateEvaluator, NRecoPredicateEvaluator>();
        return services;
    }
}
