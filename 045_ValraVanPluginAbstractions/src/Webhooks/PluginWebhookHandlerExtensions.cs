using System.Reflection;
using Microsoft.Extensions.DependencyInjection;

namespace ValraVan.Plugin.Abstractions.Webhooks;

/// <summary>Registration of a plugin assembly's webhook handlers.</summary>
public static class PluginWebhookHandlerExtensions
{
    /// <summary>
    /// Registers every concrete <see cref="IPluginWebhookHandler"/> in <paramref name="assembly"/>
    /// (scoped). Each is paired with its webhook endpoint by <see cref="IPluginWebhookHandler.PluginKey"/>
    /// when an event is routed.
    /// </summary>
    public static IServiceCollection AddPluginWebhookHandlers(this IServiceCollection services, Assembly assembly)
    {
        foreach (var type in assembly.GetTypes().Where(t =>
                     t is { IsClass: true, IsAbstract: false } && typeof(IPluginWebhookHandler).IsAssignableFrom(t)))
            services.AddScoped(typeof(IPluginWebhookHandler), type);
        return services;
    }
}
