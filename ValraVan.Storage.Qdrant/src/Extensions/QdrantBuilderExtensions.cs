using ValraVan.Storage.Abstractions;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Qdrant.Client;

namespace ValraVan.Storage.Qdrant.Extensions;

public static class QdrantBuilderExtensions
{
    public static StorageBuilder UseQdrant(this StorageBuilder builder, Action<QdrantOptions> configure)
    {
        builder.Services.Configure(configure);

        builder.Services.AddSingleton<QdrantClient>(sp =>
        {
            var options = sp.GetRequiredService<IOptions<QdrantOptions>>().Value;

            // An empty endpoint is replaced entirely; a bare host such as "myhost" is kept and
            // given the fallback port below. The bound options object is changed in place, so
            // later readers of these options see the default.
            if (string.IsNullOrWhiteSpace(options.Endpoint))
            {
                options.Endpoint = "localhost:19811"; // default with explicit port
            }

            var endpoint = options.Endpoint;
            var schemeEnd = endpoint.IndexOf("://", StringComparison.Ordinal);
            if (schemeEnd >= 0)
            {
                endpoint = endpoint.Substring(schemeEnd + 3).Split('/')[0];
            }

            var parts = endpoint.Split(':');
            var host = parts[0];
            // 6333 applies when there is no port or it is not an integer: "db" and "db:abc" give
            // 6333, "db:7000" gives 7000.
            var port = parts.Length > 1 && int.TryParse(parts[1], out var p) ? p : 6333;

            // Optional: the client gets null when no logger factory is registered.
            var loggerFactory = sp.GetService<Microsoft.Extensions.Logging.ILoggerFactory>();

            return new QdrantClient(
                host,
                port,
                https: options.UseHttps,
                apiKey: options.ApiKey,
                grpcTimeout: TimeSpan.FromSeconds(30),
                loggerFactory: loggerFactory);
        });

        builder.Services.AddSingleton<IVectorStore>(sp =>
        {
            var options = sp.GetRequiredService<IOptions<QdrantOptions>>();
            // Resolution is lazy, so StorageInfrastructureEvents may be registered after this
            // line.
            var policy = new QdrantResiliencePolicy(options.Value.Resilience, sp.GetRequiredService<StorageInfrastructureEvents>());
            return new QdrantVectorStore(
                sp.GetRequiredService<QdrantClient>(),
                options,
                policy);
        });

        builder.Services.AddSingleton<IQdrantVectorFactory, QdrantVectorFactory>();

        // Register infrastructure events as a singleton
        builder.Services.AddSingleton<StorageInfrastructureEvents>();

        // Also register as the fractal interface
        builder.Services.AddSingleton<IStorageInfrastructureEvents>(sp =>
            sp.GetRequiredService<StorageInfrastructureEvents>());

        return builder;
    }

    public static StorageBuilder UseQdrant(this StorageBuilder builder, string sectionName = "Qdrant")
    {
        return builder.UseQdrant(options =>
        {
            builder.Configuration.GetSection(sectionName).Bind(options);
        });
    }

    public static StorageBuilder UseQdrant(
        this StorageBuilder builder,
        IConfiguration configuration,
        string sectionName = "Qdrant")
    {
        return builder.UseQdrant(options =>
        {
            configuration.GetSection(sectionName).Bind(options);
        });
    }
}
