namespace ValraVan.Application.Abstractions;

/// <summary>Request to borrow an agent via resource lease.</summary>
public record LeaseRequest(
    string UserId,
    string FocusKey,
    CapabilityRole MinRole = CapabilityRole.Executor,
    string? PreferredKind = null,
    string? TaskDescription = null);

/// <summary>Result of a lease request — granted (with a specific agent) or rejected.</summary>
public record LeaseResult(
    bool Success,
    string? LeaseId = null,
    string? AgentId = null,
    decimal TierWeight = 0,
    decimal CreditsRemaining = 0,
    string? Error = null);

/// <summary>Record of an active agent lease covering a time window.</summary>
public class LeaseRecord
{
    public string LeaseId { get; set; } = "";
    public string AgentId { get; set; } = "";
    public string BorrowerId { get; set; } = "";
    public string FocusKey { get; set; }
    public decimal TierWeight { get; set; }
    /// <summary>
    /// Neither timestamp has an initializer, so both stay DateTime.MinValue until assigned. A
    /// record whose times were never set therefore looks long expired.
    /// </summary>
    public DateTime IssuedAt { get; set; }
    public DateTime TimeoutAt { get; set; }
}
