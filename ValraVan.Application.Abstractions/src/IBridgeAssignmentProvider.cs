/*
 * Looks up the bridge assignment for a scope, optionally narrowed to one bridge id.
 */
using ValraVan.Plugin.Abstractions;

namespace ValraVan.Application.Abstractions;

public interface IBridgeAssignmentProvider
{
    Task<BridgeAssignment> GetAssignmentAsync(ScopeContext scope, string bridgeId = null, CancellationToken ct = default);
}
