/*
 * Records tool invocations per tenant and user, reads stats as nested string maps for one scope or
 * overall, and returns long counts keyed by sequence.
 */
namespace ValraVan.Application.Abstractions;

public interface IToolAnalyticsStore
{
    Task RecordInvocationAsync(string tenantId, string userId, ToolAnalyticsRecord record, CancellationToken ct = default);
    Task<Dictionary<string, Dictionary<string, string>>> GetToolStatsForScopeAsync(string tenantId, string userId, CancellationToken ct = default);
    Task<Dictionary<string, Dictionary<string, string>>> GetAllToolStatsAsync(CancellationToken ct = default);
    Task<Dictionary<string, long>> GetSequencesAsync(CancellationToken ct = default);
}
