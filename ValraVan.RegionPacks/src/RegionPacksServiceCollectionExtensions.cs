/*
 * Registers the compile-time region pack registry as one shared singleton for dependency
 * injection.
 */
using ValraVan.RegionPacks.Abstractions;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace ValraVan.RegionPacks;

public static class RegionPacksServiceCollectionExtensions
{
    public static IServiceCollection AddRegionPacks(this IServiceCollection services)
    {
        // TryAdd keeps any existing IRegionPackRegistry registration, so repeated calls add
        // nothing.
        services.TryAddSingleton<IRegionPackRegistry, RegionPackRegistry>();
        return services;
    }
}
