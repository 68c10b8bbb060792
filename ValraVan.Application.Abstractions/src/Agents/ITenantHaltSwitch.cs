namespace ValraVan.Application.Abstractions.Agents;

/// <summary>
/// Tenant-wide agentic halt switch. When a tenant is halted:
/// - The orchestrator loop stops processing new goals
/// - Open dispatch sessions can no longer acquire agents
/// - Pending work is preserved but never advances
///
/// State lives in Redis with no TTL; only an admin or break-glass flow clears it.
/// Backed by the same Redis instance the orchestrator and dispatch gateway use so
/// the halt is visible across instances without extra coordination.
/// </summary>
public interface ITenantHaltSwitch
{
    /// <summary>
    /// Checked by the orchestrator loop and dispatch gateway; a halted tenant keeps pending work
    /// but it never advances, and the flag has no TTL.
    /// </summary>
    Task<bool> IsHaltedAsync(string tenantId, CancellationToken ct = default);
    /// <summary>
    /// Actor names who flipped the switch; clearing is meant for an admin or break-glass flow only.
    /// </summary>
    Task SetHaltedAsync(string tenantId, bool halted, string actor, CancellationToken ct = default);
}
