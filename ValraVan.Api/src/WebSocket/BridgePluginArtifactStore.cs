using Microsoft.Extensions.Options;

namespace ValraVan.Api.WebSocket;

/// <summary>
/// The hub's catalog of edge-delivered plugins, as configured under <c>PluginDelivery</c>.
/// </summary>
public sealed class BridgePluginArtifactStore(IOptions<PluginDeliveryOptions> options)
{
    /// <summary>The configured delivered plugins, in configuration order.</summary>
    public IReadOnlyList<DeliveredPluginOptions> Configured => options.Value.Plugins;
}
