using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace ValraVan.Configuration.Vault.Extensions;

/// <summary>
/// Builder surface for choosing a secret backend (e.g. <c>UseVault</c>).
/// </summary>
public class SecretManagementBuilder
{
    public SecretManagementBuilder(IServiceCollection services, IConfiguration configuration)
    {
        Services = services;
        Configuration = configuration;
    }

    public IServiceCollection Services { get; }
    public IConfiguration Configuration { get; }
}
