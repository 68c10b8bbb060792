/*
 * Registers TEI services for dependency injection: bound inference options with a named HTTP
 * client, and a reranker service with its own named client. The inference endpoint is taken from
 * Endpoint, then EmbedEndpoint, then a fixed local fallback. That resolution runs both inside the
 * deferred options callback and on a copy bound right away, which sets the HTTP client's base
 * address and timeout.
 */
using ValraVan.AI.Reranking;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace ValraVan.Plugin.TEI.Extensions;

public static class TEIBuilderExtensions
{
    private const string HttpClientName = "tei";
    private const string RerankerHttpClientName = "tei-rerank";

    /// <summary>
    /// Safe fallback endpoint used in generic composition when TEI inference is not configured.
    /// </summary>
    public const string UnconfiguredEndpoint = "http://127.0.0.1:1";

    public static IServiceCollection AddTEIDriverInfrastructure(
        this IServiceCollection services,
        IConfiguration configuration,
        string sectionName = "Plugins:TEI")
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(configuration);

        services.Configure<TEIOptions>(options =>
        {
            configuration.GetSection(sectionName).Bind(options);
            options.Endpoint = ResolveTEIEndpoint(configuration, sectionName);
        });

        // The Configure callback runs only when the options are resolved later, so a separate copy
        // is bound now to configure the HTTP client at registration, using the same endpoint
        // resolution.
        var bootstrapOptions = new TEIOptions();
        configuration.GetSection(sectionName).Bind(bootstrapOptions);
        bootstrapOptions.Endpoint = ResolveTEIEndpoint(configuration, sectionName);

        services.AddHttpClient(HttpClientName, client =>
        {
            client.BaseAddress = new Uri(bootstrapOptions.Endpoint);
            client.Timeout = TimeSpan.FromSeconds(bootstrapOptions.TimeoutSeconds);
        });

        return services;
    }

    /// <summary>
    /// A value counts only if it is non-blank and parses as an absolute URI. For example, an
    /// Endpoint of "/embed" is relative, so EmbedEndpoint is tried next, and if that also fails the
    /// fallback is returned.
    /// </summary>
    private static string ResolveTEIEndpoint(IConfiguration configuration, string sectionName)
    {
        var endpoint = configuration[$"{sectionName}:Endpoint"];
        if (!string.IsNullOrWhiteSpace(endpoint) && Uri.TryCreate(endpoint, UriKind.Absolute, out _))
            return endpoint;

        endpoint = configuration[$"{sectionName}:EmbedEndpoint"];
        if (!string.IsNullOrWhiteSpace(endpoint) && Uri.TryCreate(endpoint, UriKind.Absolute, out _))
            return endpoint;

        return UnconfiguredEndpoint;
    }

    public static IServiceCollection AddTEIReranker(
        this IServiceCollection services,
        IConfiguration configuration,
        string teiSectionPath = "Plugins:TEI")
    {
        // Only non-blank keys override the options, so a missing key keeps the TEIRerankerOptions
        // default. RerankEndpoint is not checked as an absolute URI here.
        services.Configure<TEIRerankerOptions>(opts =>
        {
            var rerankEp = configuration[$"{teiSectionPath}:RerankEndpoint"];
            if (!string.IsNullOrWhiteSpace(rerankEp))
                opts.Endpoint = rerankEp!;

            var rerankModel = configuration[$"{teiSectionPath}:RerankModel"];
            if (!string.IsNullOrWhiteSpace(rerankModel))
                opts.ModelName = rerankModel!;
        });

        // This named client gets no base address or timeout here.
        services.AddHttpClient(RerankerHttpClientName);
        // As a singleton, one TEIRerankerService instance is shared for the container's lifetime.
        services.AddSingleton<IRerankerService, TEIRerankerService>();

        return services;
    }
}
