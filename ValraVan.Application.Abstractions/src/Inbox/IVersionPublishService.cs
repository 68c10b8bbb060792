/*
 * Publishes a work unit's version with notes for a scope on a release line that defaults to
 * "main", and offers a retry of the outward step with the same inputs; both calls return a
 * VersionFinalizeResult.
 */
using ValraVan.Plugin.Abstractions;

namespace ValraVan.Application.Abstractions.Inbox;

public interface IVersionPublishService
{
    Task<VersionFinalizeResult> PublishAsync(
        string tenantId,
        string workUnitId,
        string notes,
        ScopeContext scope,
        string line = "main",
        CancellationToken ct = default);

    Task<VersionFinalizeResult> RetryOutwardAsync(
        string tenantId,
        string workUnitId,
        string notes,
        ScopeContext scope,
        string line = "main",
        CancellationToken ct = default);
}
