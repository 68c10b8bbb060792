using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace ValraVan.AI.Embeddings;

/// <summary>
/// Minimal builder context for the Embeddings library configuration.
/// Provides access to the service collection and configuration needed to
/// register embedding infrastructure in the DI container.
/// </summary>
public class EmbeddingsBuilder
{
    /// <summary>
    /// Gets the service collection used for registering embedding services.
    /// </summary>
    public IServiceCollection Services { get; }

    /// <summary>
    /// Gets the application configuration used to read embeddings settings.
    /// </summary>
    public Microsoft.Extensions.Configuration.IConfiguration Configuration { get; }

    /// <summary>
    /// Initializes a new instance of the <see cref="EmbeddingsBuilder"/> class.
    /// </summary>
    public EmbeddingsBuilder(IServiceCollection services, Microsoft.Extensions.Configuration.IConfiguration configuration)
    {
        // The builder only holds these references. Registrations go straight into the host's
        // collection and are not copied.
        Services = services;
        Configuration = configuration;
    }
}
