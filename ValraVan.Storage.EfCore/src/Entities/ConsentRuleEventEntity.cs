namespace ValraVan.Storage.EfCore.Entities;

/// <summary>
/// One row of the <c>consent_rule_events</c> ledger: a consent rule granted, changed or revoked
/// by an actor on a surface.
/// </summary>
public class ConsentRuleEventEntity
{
    public string Id { get; set; } = string.Empty;
    public string TenantId { get; set; } = string.Empty;

    /// <summary>What happened to the rule (for example granted or revoked).</summary>
    public string EventType { get; set; } = string.Empty;
    public string Actor { get; set; } = string.Empty;

    /// <summary>Where the decision was taken (UI, API, chat ...).</summary>
    public string Surface { get; set; } = string.Empty;
    public DateTime OccurredAt { get; set; }
    public string? PluginName { get; set; }
    public string? Capability { get; set; }
    public string? Operation { get; set; }
    public string? OperationString { get; set; }
    public string? Level { get; set; }
    public string? Source { get; set; }
    public DateTime? ExpiresAt { get; set; }

    /// <summary>The serialized rule as it stood after the event.</summary>
    public string? RuleJson { get; set; }
}
