using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using ValraVan.Storage.Abstractions;

namespace ValraVan.Infrastructure.Messaging;

/// <summary>
/// Dependency injection extensions for Redis-based inbox.
/// </summary>
public static class InboxServiceExtensions
{
    /// <summary>
    /// Registers Redis inbox service.
    /// </summary>
    public static IServiceCollection AddRedisInbox(
        this IServiceCollection services,
        Action<RedisInboxOptions>? configure = null)
    {
        // A null delegate is replaced by a no-op so the options are still registered and the
        // defaults apply.
        services.Configure(configure ?? (_ => { }));
        services.AddSingleton<IInbox, RedisInbox>();

        return services;
    }
}
