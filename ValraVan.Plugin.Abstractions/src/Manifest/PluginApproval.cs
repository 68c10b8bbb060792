namespace ValraVan.Plugin.Abstractions.Manifest;

/// <summary>
/// An operator's approval of one plugin build: valid only while the hash ("algorithm:value"),
/// trust level and capabilities still match the manifest.
/// </summary>
public sealed record PluginApproval
{
    public string Name { get; init; } = string.Empty;
    public string Version { get; init; } = string.Empty;
    public string Hash { get; init; } = string.Empty;
    public TrustLevel TrustLevel { get; init; }
    public List<string> Capabilities { get; init; } = [];
    public string ApprovedBy { get; init; } = string.Empty;
    public DateTime ApprovedAt { get; init; }
}
