namespace ValraVan.Application.Abstractions.Approval;

/// <summary>
/// Rate limiter for approval raises, keyed by (tenant, user, action). Returns false when
/// the raise must be refused.
/// </summary>
public interface IApprovalRaiseThrottle
{
    /// <summary>
    /// False means fail closed with "rate-limited"; the shared limit allows 3 raises per key in 15
    /// minutes.
    /// </summary>
    Task<bool> TryAcquireAsync(string tenantId, string userId, string action, CancellationToken ct = default);
}
