/*
 * Defines the fixed set of service contracts that a plugin may provide as a driver, both by name
 * and by runtime type. Lookups in both collections ignore case, so "iblobstore" matches
 * "IBlobStore".
 */
using ValraVan.AI.Audio;
using ValraVan.AI.DocumentExtraction;
using ValraVan.AI.Ocr;
using ValraVan.AI.Vision;
using ValraVan.AI.Embeddings;
using ValraVan.Configuration.Abstractions;
using ValraVan.Identity.Abstractions;
using ValraVan.Sink.Abstractions;
using ValraVan.Storage.Abstractions;

namespace ValraVan.Plugin.Host.Manifest;

public static class AllowedDriverServices
{
    /// <summary>
    /// DriverServiceRegistry.Register checks each provision name against this set and throws
    /// ArgumentException for any other name. The generic sink entries must be spelled exactly, with
    /// the type argument in angle brackets.
    /// </summary>
    public static readonly HashSet<string> Services = new(StringComparer.OrdinalIgnoreCase)
    {
        "IEmbeddingService",
        "IBlobStore",
        "IVectorStore",
        "ISecretProvider",
        "IIdentityProvider",
        "IDocumentExtractor",
        "IVisionModel",
        "IAudioTranscriber",
        "IOcrService",
        "IBufferStore",
        "ISinkShipper<LogEntry>",
        "ISinkShipper<MetricEntry>"
    };

    /// <summary>
    /// Maps each allowed name to its interface type. The keys mirror Services entry for entry, so a
    /// name added to only one of the two collections leaves them out of step.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, Type> ServiceTypes = new Dictionary<string, Type>(StringComparer.OrdinalIgnoreCase)
    {
        ["IEmbeddingService"] = typeof(IEmbeddingService),
        ["IBlobStore"] = typeof(IBlobStore),
        ["IVectorStore"] = typeof(IVectorStore),
        ["ISecretProvider"] = typeof(ISecretProvider),
        ["IIdentityProvider"] = typeof(IIdentityProvider),
        ["IDocumentExtractor"] = typeof(IDocumentExtractor),
        ["IVisionModel"] = typeof(IVisionModel),
        ["IAudioTranscriber"] = typeof(IAudioTranscriber),
        ["IOcrService"] = typeof(IOcrService),
        ["IBufferStore"] = typeof(IBufferStore),
        ["ISinkShipper<LogEntry>"] = typeof(ISinkShipper<LogEntry>),
        ["ISinkShipper<MetricEntry>"] = typeof(ISinkShipper<MetricEntry>),
    };
}
