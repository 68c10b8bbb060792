namespace ValraVan.Application.Abstractions.Inbox;

/// <summary>
/// Rule evaluator's data source (design §5e preserved — evaluator stays SQLite-backed,
/// first-match-wins seam is this interface, not confirmed paginated queries). Composition-src
/// implementation is InfraInboxRuleStore.
/// </summary>
public interface IInboxRuleStore
{
    /// <summary>
    /// Synchronous, because the hot producer read path calls it; only enabled rules are returned,
    /// and evaluation takes the first rule that matches.
    /// </summary>
    IReadOnlyList<InboxRuleRecord> GetEnabledRules(string tenantId);
}
