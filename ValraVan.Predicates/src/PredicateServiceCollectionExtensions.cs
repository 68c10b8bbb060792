using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace ValraVan.Predicates;

/// <summary>Dependency injection registration for the predicate core.</summary>
public static class PredicateServiceCollectionExtensions
{
    /// <summary>Registers <see cref="NRecoPredicateCore"/> as a singleton if not already registered.</summary>
    public static IServiceCollection AddPredicateCore(this IServiceCollection services)
    {
        // TryAdd keeps an earlier registration, so calling this twice or after a custom
        // registration changes nothing.
        services.TryAddSingleton<NRecoPredicateCore>();
        return services;
    }
}
