using Microsoft.Extensions.Hosting;

namespace ValraVan.Infrastructure;

/// <summary>
/// Entry point for configuring ValraVan infrastructure on a host builder.
/// </summary>
public static class InfrastructureHostBuilderExtensions
{
    /// <summary>
    /// Configures ValraVan infrastructure by invoking the specified builder delegate.
    /// </summary>
    public static IHostApplicationBuilder AddInfrastructure(
        this IHostApplicationBuilder builder,
        Action<InfrastructureBuilder> configure)
    {
        // The builder is not kept after configure returns, so only the registrations made inside
        // the delegate survive.
        var infrastructureBuilder = new InfrastructureBuilder(builder.Services, builder.Configuration);

        // Runs synchronously before returning, so every registration is in place before the host
        // is built.
        configure(infrastructureBuilder);

        return builder;
    }
}
