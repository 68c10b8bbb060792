/*
 * Bundles the host's service collection and configuration so that identity setup callbacks can
 * register services and read settings through one object.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace ValraVan.Identity.Abstractions;

public class IdentityBuilder
{
    public IServiceCollection Services { get; }
    public IConfiguration Configuration { get; }

    public IdentityBuilder(IServiceCollection services, IConfiguration configuration)
    {
        Services = services;
        Configuration = configuration;
    }
}
