using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;

namespace Dispatch.IO.SignalR;

/// <summary>
/// Registration of the SignalR transport: the hub's connection and acknowledgement state, and
/// the per-message authorization of hub calls.
/// </summary>
public static class SignalRServiceCollectionExtensions
{
    /// <summary>Adds SignalR with the connection registry and delivery acknowledgements <see cref="DispatchHub"/> uses.</summary>
    public static IServiceCollection AddDispatchSignalR(this IServiceCollection services)
    {
        ArgumentNullException.ThrowIfNull(services);
        services.AddSignalR();
        services.AddSingleton<HubConnectionRegistry>();
        services.AddSingleton<DeliveryAcknowledgements>();
        return services;
    }

    /// <summary>
    /// Authorizes each <c>Dispatch</c>/<c>Request</c> hub call by its message type's policy
    /// (<see cref="DispatchAuthorizationFilter"/>), resolving the <c>dispatch:scope:</c> and
    /// <c>dispatch:role:</c> policies through <see cref="DispatchHubPolicyProvider"/>.
    /// </summary>
    public static IServiceCollection AddDispatchHubAuthorization(
        this IServiceCollection services, Action<DispatchHubAuthorizationOptions> configure)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(configure);
        services.Configure(configure);
        services.AddSingleton<IAuthorizationPolicyProvider>(sp => new DispatchHubPolicyProvider(
            sp.GetRequiredService<IOptions<DispatchHubAuthorizationOptions>>(),
            new DefaultAuthorizationPolicyProvider(sp.GetRequiredService<IOptions<AuthorizationOptions>>())));
        services.Configure<HubOptions>(o => o.AddFilter<DispatchAuthorizationFilter>());
        return services;
    }
}
