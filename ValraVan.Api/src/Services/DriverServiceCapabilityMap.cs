using ValraVan.AI.Embeddings;
using ValraVan.Hosting;
using ValraVan.Identity.Abstractions;
using ValraVan.Storage.Abstractions;

namespace ValraVan.Api.Services;

/// <summary>
/// Names the host capability a plugin-provided driver service stands in for, as the driver
/// catalogue lists it.
/// </summary>
public static class DriverServiceCapabilityMap
{
    private static readonly IReadOnlyDictionary<Type, string> Capabilities = new Dictionary<Type, string>
    {
        [typeof(IEmbeddingService)] = EmbeddingDriver.Capability,
        [typeof(IBlobStore)] = BlobDriver.Capability,
        [typeof(IVectorStore)] = VectorDriver.Capability,
        [typeof(IIdentityProvider)] = IdentityDriver.Capability,
    };

    /// <summary>
    /// The capability for <paramref name="serviceType"/>; a service without a host capability shows
    /// its interface name without the leading "I".
    /// </summary>
    public static string GetCapability(Type serviceType)
    {
        if (Capabilities.TryGetValue(serviceType, out var capability)) return capability;
        var name = serviceType.IsGenericType
            ? $"{serviceType.Name[..serviceType.Name.IndexOf('`')]}<{string.Join(",", serviceType.GenericTypeArguments.Select(a => a.Name))}>"
            : serviceType.Name;
        return name.Length > 1 && name[0] == 'I' && char.IsUpper(name[1]) ? name[1..] : name;
    }
}
