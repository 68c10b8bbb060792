namespace ValraVan.Application.Abstractions.Inbox;

/// <summary>
/// Query-time join from one aggregate's plain-data open-tail scalars (correlation
/// token(s), unit of work — never its manifest) to every plugin-owned RunningWorkflow row
/// whose own RunningWorkflow.Identity carries the same token(s) or unit_of_work column. A
/// binding is surfaced only if its owning plugin's workflows panel is actually loaded and
/// enabled right now — graceful-omission is inherent to the query (never a stored enablement
/// flag), so a disabled plugin's bindings simply drop out on the next call. Returns [] for a
/// thread with no matching bindings, or none whose plugin is currently enabled.
/// </summary>
public interface IInboxThreadWorkflows
{
    /// <summary>
    /// Returns an empty list when no workflows match or none of the owning plugins are enabled.
    /// </summary>
    Task<IReadOnlyList<InboxThreadWorkflow>> ListForThreadAsync(string tenantId, string aggregateKey, CancellationToken cancellationToken = default);
}
