using ValraVan.Plugin.Abstractions;

namespace ValraVan.Application.Abstractions.Inbox;

/// <summary>
/// Each Evaluate variant answers the same gate question from a different input: raw fields, a whole
/// item, or an item judged against an explicit scope.
/// </summary>
public interface IInboxApprovalGate
{
    /// <summary>
    /// rowOwnerUserId may be null; the decision then rests on the source, content type and text
    /// fields alone.
    /// </summary>
    Task<InboxGateDecision> EvaluateAsync(string source, string contentType, string? title, string? summary, string? rowOwnerUserId, CancellationToken ct = default);

    /// <summary>Phase J2: item-based variant — loads the plugin's rich projection context and judges in plugin space.</summary>
    Task<InboxGateDecision> EvaluateForItemAsync(InboxItem item, CancellationToken ct = default);

    /// <summary>
    /// Phase F-A: resolves item-based rules to the persisted approval row's own scope — the
    /// producer already folded the creator's scope in as an ancestor union (which would gate a
    /// tenant-wide rule on a user-scope creator), so the list read's own-approval branch
    /// re-judges on the persisted SubjectUserId/OwnerUserId. The row-creator-exempt branch
    /// stays anchored on the approval's SubjectUserId itself.
    /// </summary>
    Task<InboxGateDecision> EvaluateForScopeAsync(ScopeContext scope, InboxItem item, CancellationToken ct = default);
}
