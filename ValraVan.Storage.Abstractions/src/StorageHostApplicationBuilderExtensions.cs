namespace ValraVan.Storage.Abstractions;

using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

/// <summary>
/// Extensions for configuring storage in HostApplicationBuilder.
/// Follows the Builder Pattern for fluent configuration.
/// </summary>
public static class StorageHostApplicationBuilderExtensions
{
    /// <summary>
    /// Adds storage to the host application builder.
    /// Runs the configuration action and verifies that a write model was configured.
    /// </summary>
    /// <param name="builder">The host application builder.</param>
    /// <param name="configure">Configuration action that uses the builder pattern.</param>
    /// <returns>The builder for chaining.</returns>
    public static IHostApplicationBuilder AddStorage(this IHostApplicationBuilder builder,
        Action<StorageBuilder> configure)
    {
        var storageBuilder = new StorageBuilder(builder.Services, builder.Configuration);
        // Write model and projections are all configured inside this callback, so the check below
        // sees the final state of HasWriteModel.
        configure(storageBuilder);

        // Storage without any write model is rejected even when only projections were configured,
        // so every AddStorage call must set up one.
        if (!storageBuilder.HasWriteModel)
        {
            throw new InvalidOperationException(
                "Storage builder requires a write model. " +
                "Call UseEfCore() or UseMongoDb() to configure Data + Events + Outbox.");
        }

        return builder;
    }
}
