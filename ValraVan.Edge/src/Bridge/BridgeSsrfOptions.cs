namespace ValraVan.Bridge;

/// <summary>SSRF options for the bridge.</summary>
public class BridgeSsrfOptions
{
    /// <summary>
    /// Default — <c>false</c>. Set to <c>true</c> to permit loopback
    /// targets (<c>127.0.0.0/8</c>, <c>::1</c>), targets that resolve to
    /// loopback, and link-local targets.
    /// </summary>
    public bool AllowLoopback { get; set; }

    /// <summary>
    /// Operator-defined CIDRs that are blocked. Useful for cluster
    /// control-plane, internal HTTP services, etc.
    /// </summary>
    public List<string> DeniedCidrs { get; set; } = [];

    /// <summary>
    /// Explicit allowlist of literal hostnames (case-insensitive). A host
    /// that appears here is allowed without resolving or classifying it.
    /// </summary>
    public List<string> AllowedHosts { get; set; } = [];
}
