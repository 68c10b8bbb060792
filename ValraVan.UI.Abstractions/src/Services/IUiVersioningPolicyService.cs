using System.Text.Json;

namespace ValraVan.UI.Abstractions.Services;

/// <summary>One lineage as a candidate for using an existing policy.</summary>
public record UiVersioningPolicySource(
    string WorkUnitId,
    string Name,
    string Line,
    bool HasPolicy);

/// <summary>Whether a lineage carries — or inherits — a policy, for the screen's supersession view.</summary>
public record UiPolicyHolder(
    string WorkUnitId,
    string Name,
    string Line,
    string Shape);

/// <summary>
/// Versioning-policy read/write port. Tenant comes from UiScopeResolver inside the implementation;
/// no tenant parameters here.
/// </summary>
public interface IUiVersioningPolicyService
{
    /// <summary>Vocabulary the editing form's selectors are populated from.</summary>
    UiVersioningPolicyVocabulary Vocabulary();

    /// <summary>All currently defined (own) policies, for listing.</summary>
    Task<IReadOnlyList<UiVersioningPolicyRow>> ListAsync(CancellationToken ct = default);

    /// <summary>The effective policy for a lineage plus supersession context, or null when the lineage is unknown.</summary>
    Task<UiVersioningPolicyDetail?> GetAsync(string workUnitId, CancellationToken ct = default);

    /// <summary>Sets (upserts) a lineage's OWN policy.</summary>
    Task<UiVersioningPolicyResult> UpsertAsync(string workUnitId, UiVersioningPolicyConfig config, CancellationToken ct = default);

    /// <summary>Clears a lineage's OWN policy.</summary>
    Task<UiVersioningPolicyResult> DeleteAsync(string workUnitId, CancellationToken ct = default);
}
