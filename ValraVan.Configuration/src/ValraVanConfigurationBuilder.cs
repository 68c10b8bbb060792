/*
 * Carries the service collection, the built configuration and, when available, the configuration
 * builder to callbacks passed to AddValraVanConfiguration; it holds only these three references.
 */
using ValraVan.Configuration;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace ValraVan.Configuration
{
    /// <summary>
    /// Minimal builder surface exposed to configure ValraVan providers.
    /// </summary>
    public class ValraVanConfigurationBuilder
    {
        public IServiceCollection Services { get; }
        public IConfiguration Configuration { get; }
        /// <summary>
        /// Null when created by the IHostBuilder overload, so callers should check it before adding
        /// sources.
        /// </summary>
        public IConfigurationBuilder ConfigurationBuilder { get; }

        public ValraVanConfigurationBuilder(
            IServiceCollection services,
            IConfiguration configuration,
            IConfigurationBuilder configurationBuilder)
        {
            this.Services = services;
            this.Configuration = configuration;
            this.ConfigurationBuilder = configurationBuilder;
        }
    }
}
