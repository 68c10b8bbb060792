/*
 * Registers the OTP hasher options, the hasher and the Redis-backed challenge store as singletons
 * on the service collection.
 */
using ValraVan.Application.Abstractions;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;

namespace ValraVan.Infrastructure.Otp;

public static class OtpServiceExtensions
{
    public static IServiceCollection AddOtpServices(this IServiceCollection services)
    {
        services.AddOptions<OtpHasherOptions>();
        services.AddSingleton<OtpCodeHasher>();
        // Forwarding to the concrete registration makes both service types resolve to one hasher
        // instance.
        services.AddSingleton<IOtpCodeHasher>(static sp => sp.GetRequiredService<OtpCodeHasher>());
        services.AddSingleton<IOtpChallengeStore, RedisOtpChallengeStore>();
        return services;
    }
}
