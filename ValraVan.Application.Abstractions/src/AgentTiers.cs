using System.Collections.Generic;

namespace ValraVan.Application.Abstractions;

/// <summary>
/// Maps an agent's kind and role to a tier weight.
/// Used by the resource lease system to calculate credit costs.
/// </summary>
public class AgentTierOptions
{
    /// <summary>
    /// Configuration section name these options bind from. Renaming it leaves the defaults below in
    /// effect.
    /// </summary>
    public const string SectionName = "AgentTiers";

    /// <summary>
    /// Kind/role → weight mappings. Key format: "{kind}" or "{kind}:{role}".
    /// </summary>
    public Dictionary<string, AgentTierMapping> Mappings { get; set; } = new();

    /// <summary>Default credit budget per user per billing window.</summary>
    public decimal DefaultBudget { get; set; } = 10.0M;

    /// <summary>Window duration in seconds. Credits are consumed over this window.</summary>
    public int WindowSeconds { get; set; } = 3600;

    /// <summary>Max simultaneous leases per user.</summary>
    public int MaxConcurrentBorrows { get; set; } = 3;

    /// <summary>API pool size — available API-borrow slots per window.</summary>
    public int ApiPoolSize { get; set; } = 10;

    /// <summary>Usage quota threshold (0.0–1.0) for auto opt-out. 0.1 = 10%.</summary>
    public double UsageQuotaLowThreshold { get; set; } = 0.1;
}

public class AgentTierMapping
{
    /// <summary>
    /// Defaults to weight 1.0 and role "Writer". Role is a plain string here, while AgentCard uses
    /// the CapabilityRole enum, so the text must match a role name.
    /// </summary>
    public decimal Weight { get; set; } = 1.0M;
    public string Role { get; set; } = "Writer";
}
