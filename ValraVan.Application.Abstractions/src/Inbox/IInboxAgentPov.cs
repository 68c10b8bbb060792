using ValraVan.Application.Abstractions;

namespace ValraVan.Application.Abstractions.Inbox;

/// <summary>
/// Per-event-type agent POV — each plugin's <c>IScopeDataListProvider.GetScopeDataListAsync</c>
/// is the full prompt for its own event type (design §5e.3); optional because v1 ships none
/// of its own. Resolved via <c>IPluginDispatcher</c> (change 7) — same seam as DESTINATION.md §3.
/// </summary>
public interface IInboxAgentPov
{
    /// <summary>
    /// Asks the agent view for one item within a tenant; the tenant is passed explicitly rather
    /// than read from the item.
    /// </summary>
    Task<InboxPovResult> AskAsync(InboxItem item, string tenantId, CancellationToken ct = default);
}
