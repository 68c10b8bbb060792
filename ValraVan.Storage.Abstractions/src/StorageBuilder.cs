namespace ValraVan.Storage.Abstractions;

using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

/// <summary>
/// Builder for configuring storage services.
/// Used in AddStorage to configure the write model and projections.
/// </summary>
public class StorageBuilder
{
    /// <summary>
    /// Gets the service collection.
    /// </summary>
    public IServiceCollection Services { get; }

    /// <summary>
    /// Gets the configuration.
    /// </summary>
    public IConfiguration Configuration { get; }

    /// <summary>
    /// Gets or sets a value indicating whether a write model (IDataContext) is configured.
    /// </summary>
    public bool HasWriteModel { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether projections are configured.
    /// </summary>
    public bool HasProjections { get; set; }

    /// <summary>
    /// Initializes a new instance of the StorageBuilder class.
    /// </summary>
    /// <param name="services">The service collection.</param>
    /// <param name="configuration">The configuration.</param>
    public StorageBuilder(IServiceCollection services, IConfiguration configuration)
    {
        // Neither argument is checked for null, so a null here surfaces only later when an
        // extension method uses Services or Configuration.
        Services = services;
        Configuration = configuration;
    }

    /// <summary>
    /// Ensures the write model is configured before configuring projections.
    /// The write model must be configured first to ensure Data + Events + Outbox
    /// are in the same database using a single EF Core DbContext (IDataContext),
    /// enabling ACID transactions across all three tables.
    /// </summary>
    public void EnsureWriteModel()
    {
        // Projection setup calls this first; the flag is set only by write model setup, so
        // configuring projections before UseEfCore or UseMongoDb fails here.
        if (!HasWriteModel)
        {
            throw new InvalidOperationException(
                "Write model must be configured (UseEfCore or UseMongoDb) before configuring projections. " +
                "This ensures Data + Events + Outbox are in the same database for ACID transactions.");
        }
    }
}
