namespace ValraVan.Api.WebSocket;

/// <summary>
/// The edge-delivered plugins this hub hands to connected bridges (section <c>PluginDelivery</c>).
/// </summary>
public sealed class PluginDeliveryOptions
{
    public List<DeliveredPluginOptions> Plugins { get; set; } = [];
}

/// <summary>One edge-delivered plugin and the operations a bridge may run for it.</summary>
public sealed class DeliveredPluginOptions
{
    public string? Name { get; set; }

    public List<string> Operations { get; set; } = [];
}
