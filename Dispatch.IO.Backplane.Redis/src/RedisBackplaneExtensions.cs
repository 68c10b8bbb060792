using Microsoft.Extensions.DependencyInjection;

namespace Dispatch.IO.Backplane.Redis;

/// <summary>
/// Provides extension methods for registering the Redis backplane in an <see cref="IServiceCollection"/>.
/// </summary>
public static class RedisBackplaneExtensions
{
	/// <summary>
	/// Adds the Redis backplane to the service collection.
	/// </summary>
	/// <param name="services">The service collection.</param>
	/// <param name="configure">An action to configure the <see cref="RedisBackplaneOptions"/>.</param>
	/// <returns>The service collection for chaining.</returns>
	public static IServiceCollection AddDispatchBackplaneRedis(this IServiceCollection services,
		Action<RedisBackplaneOptions> configure)
	{
		// Options are bound lazily; the connection string is checked only when the singleton is
		// first resolved.
		services.Configure(configure);
		// Singleton, so every consumer shares one multiplexer and its connect lock.
		services.AddSingleton<IBackplane, RedisBackplane>();
		return services;
	}
}
