/*
 * A graduation strategy, named by Topology, performs a major bump for a work unit starting from a
 * ledger, with a reason, scope and initial stage, and returns a MajorBumpResult.
 */
using ValraVan.Domain.Aggregates;
using ValraVan.Application.Abstractions.Inbox;
using ValraVan.Plugin.Abstractions;

namespace ValraVan.Application.Abstractions.Versioning;

public interface IGraduationStrategy
{
    string Topology { get; }

    Task<MajorBumpResult> ExecuteAsync(
        string tenantId,
        string workUnitId,
        VersionLedger fromLedger,
        string reason,
        ScopeContext scope,
        string initialStage,
        CancellationToken ct = default);
}
