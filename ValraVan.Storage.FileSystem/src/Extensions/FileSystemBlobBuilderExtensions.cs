using ValraVan.Storage.Abstractions;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace ValraVan.Storage.FileSystem.Extensions;

/// <summary>
/// Extension methods for registering the filesystem blob store with the DI container.
/// </summary>
public static class FileSystemBlobBuilderExtensions
{
    /// <summary>
    /// Registers filesystem blob storage using the specified configuration.
    /// </summary>
    /// <param name="builder">The storage builder.</param>
    /// <param name="configure">Action to configure <see cref="FileSystemBlobOptions"/>.</param>
    /// <returns>The same <paramref name="builder"/> instance for chaining.</returns>
    /// <exception cref="ArgumentNullException">
    /// <paramref name="builder"/> or <paramref name="configure"/> is null.
    /// </exception>
    public static StorageBuilder UseFileSystemBlobs(
        this StorageBuilder builder,
        Action<FileSystemBlobOptions> configure)
    {
        ArgumentNullException.ThrowIfNull(builder);
        ArgumentNullException.ThrowIfNull(configure);

        // Configure adds to any earlier configure actions rather than replacing them, so calling
        // this twice applies both actions in order.
        builder.Services.Configure(configure);

        // Register concrete type
        builder.Services.AddSingleton<FileSystemBlobStore>();

        // Register public interface
        builder.Services.AddSingleton<IBlobStore>(
            sp => sp.GetRequiredService<FileSystemBlobStore>()
        );

        return builder;
    }

    /// <summary>
    /// Registers filesystem blob storage using the specified configuration.
    /// </summary>
    /// <param name="builder">The storage builder.</param>
    /// <param name="configuration">The application configuration.</param>
    /// <param name="sectionName">
    /// Optional configuration section name. Defaults to <c>Blobs:FileSystem</c>.
    /// </param>
    /// <returns>The same <paramref name="builder"/> instance for chaining.</returns>
    /// <exception cref="ArgumentNullException">
    /// <paramref name="builder"/> or <paramref name="configuration"/> is null.
    /// </exception>
    public static StorageBuilder UseFileSystemBlobs(
        this StorageBuilder builder,
        IConfiguration configuration,
        string sectionName = "Blobs:FileSystem")
    {
        ArgumentNullException.ThrowIfNull(configuration);

        // Routing through the action overload reuses its registrations and its null check for
        // builder, which is why only configuration is checked here.
        return builder.UseFileSystemBlobs(options =>
        {
            // Binding runs only when the options are first resolved, so the section is read then,
            // not at registration. A missing or misspelled section binds nothing and leaves the
            // options at their defaults.
            configuration.GetSection(sectionName).Bind(options);
        });
    }
}
