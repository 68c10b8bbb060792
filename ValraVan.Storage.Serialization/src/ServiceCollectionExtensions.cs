using System;

using ValraVan.Storage.Abstractions;

using Microsoft.Extensions.DependencyInjection;

namespace ValraVan.Storage.Serialization;

/// <summary>
/// Extension methods for configuring serialization services.
/// </summary>
public static class ServiceCollectionExtensions
{
	/// <summary>
	/// Adds event serialization infrastructure to the service collection.
	/// </summary>
	public static IServiceCollection AddEventSerialization(this IServiceCollection services, Action<IEventTypeRegistry>? configureRegistry = null)
	{
		// The registry is built and configured eagerly at setup time, not per resolve, so every
		// consumer sees the same instance.
		var registry = new EventTypeRegistry();
		configureRegistry?.Invoke(registry);

		// Registered as the instance, so the container hands out this exact registry; it is not
		// sealed here.
		services.AddSingleton<IEventTypeRegistry>(registry);
		services.AddSingleton<IObjectSerializer, JsonObjectSerializer>();

		return services;
	}
}
