using Microsoft.Extensions.Hosting;

namespace ValraVan.AI.Embeddings;

/// <summary>
/// Extension methods for configuring the embeddings infrastructure
/// on an <see cref="IHostApplicationBuilder"/>.
/// </summary>
public static class EmbeddingsHostApplicationBuilderExtensions
{
    /// <summary>
    /// Configure embeddings infrastructure using the given configuration action.
    /// Callers use the exposed Services and Configuration handles to register their own implementations.
    /// </summary>
    public static IHostApplicationBuilder AddEmbeddings(this IHostApplicationBuilder builder, Action<EmbeddingsBuilder> configure)
    {
        // The builder wraps the host's own Services and Configuration, so anything configure
        // registers applies to this host.
        var config = new EmbeddingsBuilder(builder.Services, builder.Configuration);
        // This runs synchronously, once per AddEmbeddings call. Calling AddEmbeddings twice runs
        // both configure actions against the same collection.
        configure(config);

        return builder;
    }
}
