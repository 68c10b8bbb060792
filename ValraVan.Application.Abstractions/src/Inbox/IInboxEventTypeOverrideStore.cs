namespace ValraVan.Application.Abstractions.Inbox;

/// <summary>
/// Tenant-editable override layer over <see cref="IInboxEventSignificanceClassifier"/>'s
/// defaults — owned by <c>plugin-event-log</c> (the meta-plugin); <c>tenants-settings-inbox</c>
/// only PROVIDES the fixed-JSON read/write API ("tenants (users) chosen fixed JSON methods").
/// </summary>
public interface IInboxEventTypeOverrideStore
{
    /// <summary>Synchronous read, same contract shape as <c>IInboxRuleStore.GetEnabledRules</c> (consumed by the hot Producer read path).</summary>
    IReadOnlyList<InboxEventTypeOverrideRecord> GetOverrides(string tenantId);

    /// <summary>
    /// Async listing for the admin surface, alongside the synchronous GetOverrides used on the hot
    /// path.
    /// </summary>
    Task<IReadOnlyList<InboxEventTypeOverrideRecord>> ListOverridesAsync(string tenantId, CancellationToken ct = default);
    /// <summary>
    /// Returns the event content types actually seen in this tenant with their counts, so overrides
    /// can be chosen from real traffic.
    /// </summary>
    Task<IReadOnlyList<EventContentTypeCount>> GetObservedEventContentTypesAsync(string tenantId, CancellationToken ct = default);
    /// <summary>
    /// The behavior is passed as a plain string; the set of accepted values is not enforced by this
    /// contract.
    /// </summary>
    Task SetOverrideAsync(string tenantId, string contentType, string behavior, CancellationToken ct = default);
    /// <summary>
    /// Clearing removes the tenant override, so that content type falls back to the classifier
    /// default.
    /// </summary>
    Task ClearOverrideAsync(string tenantId, string contentType, CancellationToken ct = default);
}
