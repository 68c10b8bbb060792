using Microsoft.Extensions.DependencyInjection.Extensions;
using ValraVan.Domain.Repositories;
using ValraVan.Infrastructure.Repositories;

namespace ValraVan.Ambient.Extensions;

/// <summary>Registration of the domain repositories the ambient tool handlers read and write through.</summary>
public static class AmbientRepositoryExtensions
{
    /// <summary>
    /// Adds the EF Core-backed experience, category, conversation-cache, agent-thread and
    /// event-sourced focus repositories, unless the host registered them already.
    /// </summary>
    public static IServiceCollection AddAmbientRepositories(this IServiceCollection services)
    {
        services.TryAddScoped<IExperienceRepository, EfCoreExperienceRepository>();
        services.TryAddScoped<IExperienceCategoryRepository, EfCoreExperienceCategoryRepository>();
        services.TryAddScoped<IConversationCacheRepository, EfCoreConversationCacheRepository>();
        services.TryAddScoped<IAgentThreadRepository, EfCoreAgentThreadRepository>();
        services.TryAddScoped<IFocusRepository, EventSourcedFocusRepository>();
        return services;
    }
}
