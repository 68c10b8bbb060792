using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using ValraVan.UI.Abstractions.Models;

namespace ValraVan.UI.Abstractions.Services;

/// <summary>Execute surface for the lifecycle runtime: single transitions and
/// collective batch operations.</summary>
public interface IUiLifecycleActionService
{
    /// <summary>Fires one transition on one entity.</summary>
    Task<UiLifecycleFireResult> FireAsync(
        string schemeId,
        string entityId,
        string transition,
        string? entityType = null,
        int? schemeVersion = null,
        IReadOnlyDictionary<string, object?>? formInput = null,
        CancellationToken ct = default);

    /// <summary>Collective launch; returns the operation handle immediately.</summary>
    Task<UiCollectiveOpLaunchResult> LaunchBatchAsync(
        string schemeId,
        string transition,
        string? electionPredicate = null,
        string? mode = null,
        string? policy = null,
        int? schemeVersion = null,
        CancellationToken ct = default);

    /// <summary>Approve gate: fires the approved transition over the recorded member set.</summary>
    Task<UiCollectiveOpApproveResult> ApproveBatchAsync(
        string operationId,
        IReadOnlyList<string> memberIds,
        IReadOnlyDictionary<string, object?>? formInput = null,
        CancellationToken ct = default);

    /// <summary>Per-member status breakdown for an operation.</summary>
    Task<UiCollectiveOpStatusResult> GetBatchStatusAsync(
        string operationId,
        CancellationToken ct = default);
}
