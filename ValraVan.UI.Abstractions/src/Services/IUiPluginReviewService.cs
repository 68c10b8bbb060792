using ValraVan.UI.Abstractions.Models;

namespace ValraVan.UI.Abstractions.Services;

// UI-layer review contract (implemented under src/UI only): listing pending plugin changes for a
// tenant and approving or rejecting one by id.
public interface IUiPluginReviewService
{
    /// <summary>
    /// Every call names the tenant explicitly, unlike the scope-resolved services; reviewedBy and
    /// the optional note are recorded with the approval or rejection.
    /// </summary>
    Task<IReadOnlyList<UiPluginDraft>> ListAsync(string tenantId, CancellationToken ct = default);
    Task ApproveAsync(string tenantId, string draftId, string reviewedBy, string? note = null, CancellationToken ct = default);
    Task RejectAsync(string tenantId, string draftId, string reviewedBy, string? note = null, CancellationToken ct = default);
}
