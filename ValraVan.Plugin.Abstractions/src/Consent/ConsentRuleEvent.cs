/*
 * Records a change to a consent rule: who made it, through which surface, and when, plus the
 * rule's fields flattened to strings and dates. FromRule fills one from a ConsentRule and the
 * caller's context.
 */
namespace ValraVan.Plugin.Abstractions.Consent;

/// <summary>
/// Payload describing a recorded change to a consent rule.
/// </summary>
public sealed record ConsentRuleEvent
{
    public required string TenantId { get; init; }
    public required string EventType { get; init; }
    public required string Actor { get; init; }
    public required string Surface { get; init; }
    /// <summary>
    /// Set to the time the object is constructed, so FromRule events get their creation time unless
    /// a later with-expression replaces it.
    /// </summary>
    public DateTime OccurredAtUtc { get; init; } = DateTime.UtcNow;

    public string? PluginName { get; init; }
    public string? Capability { get; init; }
    public string? Operation { get; init; }
    public string? OperationString { get; init; }
    public string? Level { get; init; }
    public string? Source { get; init; }
    public DateTime? ExpiresAt { get; init; }

    /// <summary>JSON form of the consent rule.</summary>
    public string? RuleJson { get; init; }

    /// <summary>
    /// RuleJson is not set here. A null Operation stays null, while Level and Source are always
    /// converted to text.
    /// </summary>
    public static ConsentRuleEvent FromRule(
        ConsentRule rule,
        string tenantId,
        string eventType,
        string actor,
        string surface) => new()
        {
            TenantId = tenantId,
            EventType = eventType,
            Actor = actor,
            Surface = surface,
            PluginName = rule.PluginName,
            Capability = rule.Capability,
            Operation = rule.Operation?.ToString(),
            OperationString = rule.OperationString,
            Level = rule.Level.ToString(),
            Source = rule.Source.ToString(),
            ExpiresAt = rule.ExpiresAt
        };
}
