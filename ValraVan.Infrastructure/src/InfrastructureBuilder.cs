/*
 * Carries the service collection and configuration that infrastructure extension methods register
 * into, and returns them for chaining. HasRedis and HasDispatch start false and are only settable
 * flags here.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace ValraVan.Infrastructure;

/// <summary>
/// Fluent builder for ValraVan infrastructure configuration.
/// </summary>
public class InfrastructureBuilder
{
    public IServiceCollection Services { get; }
    public IConfiguration Configuration { get; }

    public bool HasRedis { get; set; }
    public bool HasDispatch { get; set; }

    public InfrastructureBuilder(IServiceCollection services, IConfiguration configuration)
    {
        Services = services;
        Configuration = configuration;
    }
}
