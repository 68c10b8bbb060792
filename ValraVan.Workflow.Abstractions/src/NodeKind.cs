namespace ValraVan.Workflow.Abstractions;

/// <summary>Definition node families.</summary>
public enum NodeKind
{
    /// <summary>A wait/action state ("activity" in the architecture).</summary>
    State,
    /// <summary>
    /// Routing node with no wait of its own; see GatewayType.
    /// </summary>
    Gateway
}
