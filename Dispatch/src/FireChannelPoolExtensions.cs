/*
 * Builds FireChannelPoolOptions through the caller's delegate, validates them once, and registers
 * that one instance as a singleton.
 */
using Microsoft.Extensions.DependencyInjection;

namespace Dispatch;

public static class FireChannelPoolExtensions
{
    public static IServiceCollection ConfigureFireChannelPool(this IServiceCollection services, Action<FireChannelPoolOptions> configure)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(configure);

        var options = new FireChannelPoolOptions();
        configure(options);
        // If validation throws, nothing is registered, so a bad setting fails at configuration
        // time.
        options.Validate();

        services.AddSingleton(options);
        return services;
    }
}
