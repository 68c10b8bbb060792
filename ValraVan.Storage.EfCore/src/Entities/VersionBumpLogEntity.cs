namespace ValraVan.Storage.EfCore.Entities;

/// <summary>
/// EF Core entity for version_bump_log table — cross-ledger bump deduplication (SM v2.3).
/// One row per (tenant, ledger, line, rule, triggerItemId) — dedup probe.
/// </summary>
public class VersionBumpLogEntity
{
    /// <summary>Auto-assigned sequence — primary key.</summary>
    public long Id { get; set; }

    /// <summary>Tenant identifier — scope for deduplication.</summary>
    public string TenantId { get; set; } = string.Empty;

    /// <summary>Ledger that received the bump.</summary>
    public string LedgerId { get; set; } = string.Empty;

    /// <summary>Version line that was bumped.</summary>
    public string Line { get; set; } = string.Empty;

    /// <summary>Bump plugin instance identifier.</summary>
    public string RuleId { get; set; } = string.Empty;

    /// <summary>Content type of the bump rule.</summary>
    public string ContentType { get; set; } = string.Empty;

    /// <summary><c>VersionBumpLogEntry.TriggerItemId</c> — dedup key.</summary>
    public Guid TriggerItemId { get; set; }

    /// <summary><c>VersionBumpLogEntry.CorrelationId</c> — trace back to the originating inbox item, nullable.</summary>
    public string? CorrelationId { get; set; }

    /// <summary>When the bump was claimed/executed — UTC.</summary>
    public DateTime ClaimedAt { get; set; }
}
