using System.Text.Json.Serialization;

namespace ValraVan.Application.Heartbeat.Models;

/// <summary>
/// Summary of active focuses for heartbeat triage context.
/// </summary>
public sealed record ActiveFocusSummary
{
    /// <summary>
    /// Number of focuses in Active state.
    /// </summary>
    public int ActiveCount { get; init; }

    /// <summary>
    /// Number of focuses in Exploring state.
    /// </summary>
    public int ExploringCount { get; init; }

    /// <summary>
    /// List of focus keys in active states (for context).
    /// </summary>
    public List<string> ActiveFocusKeys { get; init; } = [];
}

/// <summary>
/// Parsed result from the triage LLM.
/// </summary>
public sealed record TriageDecision
{
    /// <summary>
    /// Triage tier: act (worthy of actuator), think (structured record), buffer (low-value).
    /// </summary>
    [JsonPropertyName("tier")]
    public required string Tier { get; init; }

    /// <summary>
    /// Categorization tags for the observation.
    /// </summary>
    [JsonPropertyName("tags")]
    public List<string> Tags { get; init; } = [];

    /// <summary>
    /// Category of observation: ci_failure, security, dependency, deployment, general.
    /// </summary>
    [JsonPropertyName("category")]
    public string Category { get; init; } = "general";

    /// <summary>
    /// Brief summary of the observation (max 200 chars).
    /// </summary>
    [JsonPropertyName("summary")]
    public required string Summary { get; init; }

    /// <summary>
    /// Urgency level: critical, high, medium, low.
    /// </summary>
    [JsonPropertyName("urgency")]
    public string Urgency { get; init; } = "low";

    /// <summary>
    /// Explanation of why this triage tier was chosen.
    /// </summary>
    [JsonPropertyName("reason")]
    public string? Reason { get; init; }

    /// <summary>
    /// Role suggested for handling the observation.
    /// </summary>
    [JsonPropertyName("suggested_role")]
    public string? SuggestedRole { get; init; }
}
