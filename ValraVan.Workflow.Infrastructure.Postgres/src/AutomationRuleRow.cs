namespace ValraVan.Workflow.Infrastructure.Postgres;

/// <summary>One row of the <c>automation_rule</c> table.</summary>
public sealed class AutomationRuleRow
{
    /// <summary>The owning tenant.</summary>
    public string TenantId { get; set; } = string.Empty;

    /// <summary>The rule id, unique within its tenant.</summary>
    public string Id { get; set; } = string.Empty;

    /// <summary>Whether the rule fires.</summary>
    public bool Enabled { get; set; }

    /// <summary>The trigger kind, copied from the rule for filtering.</summary>
    public string TriggerKind { get; set; } = string.Empty;

    /// <summary>The trigger filter, copied from the rule.</summary>
    public string? TriggerFilter { get; set; }

    /// <summary>The serialized <c>AutomationRule</c>.</summary>
    public string RuleJson { get; set; } = string.Empty;

    /// <summary>When the rule was last written (UTC).</summary>
    public DateTime UpdatedAt { get; set; }
}
