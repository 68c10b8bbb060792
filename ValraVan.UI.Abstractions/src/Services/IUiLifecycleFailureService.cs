using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using ValraVan.UI.Abstractions.Models;

namespace ValraVan.UI.Abstractions.Services;

/// <summary>Failed lifecycle work management surface: replay-or-dismiss
/// triage for lifecycle work the kernel escalated.</summary>
public interface IUiLifecycleFailureService
{
    /// <summary>
    /// Escalated lifecycle failures, at most limit (100 unless given).
    /// </summary>
    Task<IReadOnlyList<UiLifecycleFailure>> ListAsync(int limit = 100, CancellationToken ct = default);

    /// <summary>
    /// Total count, which can exceed what ListAsync returns.
    /// </summary>
    Task<long> CountAsync(CancellationToken ct = default);

    /// <summary>
    /// Runs the failed work again.
    /// </summary>
    Task<UiLifecycleFailureActionResult> ReplayAsync(string id, CancellationToken ct = default);

    /// <summary>
    /// Removes the failure from triage without running it.
    /// </summary>
    Task<UiLifecycleFailureActionResult> DismissAsync(string id, CancellationToken ct = default);
}
