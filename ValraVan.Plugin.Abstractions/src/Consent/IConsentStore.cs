using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace ValraVan.Plugin.Abstractions.Consent;

public interface IConsentStore
{
    Task<IReadOnlyList<ConsentRule>> GetRulesAsync(string pluginName, CancellationToken ct = default);
    Task SetRuleAsync(ConsentRule rule, CancellationToken ct = default);
    /// <summary>
    /// Removes rules matching plugin, capability and operation; returns the number of rows removed,
    /// so zero means nothing matched.
    /// </summary>
    Task<int> RemoveRuleAsync(string pluginName, string capability, PluginOperation? operation, CancellationToken ct = default);
    Task<IReadOnlyList<ConsentRule>> ListAllAsync(CancellationToken ct = default);
    /// <summary>
    /// Writes many rules in one call; rules are keyed by plugin, capability and operation.
    /// </summary>
    Task SetBulkAsync(IEnumerable<ConsentRule> rules, CancellationToken ct = default);

    // Per-user overloads: userId/tenantId scope the rows; both null address
    // the bare-default tier, the same rows as the overloads above.

    Task<IReadOnlyList<ConsentRule>> GetRulesAsync(
        string pluginName, string? userId, string? tenantId,
        CancellationToken ct = default);

    Task SetRuleAsync(
        ConsentRule rule, string? userId, string? tenantId,
        CancellationToken ct = default);

    /// <summary>
    /// Null operation is passed through as a match value; returns the count of rows removed.
    /// </summary>
    Task<int> RemoveRuleAsync(
        string pluginName, string capability, PluginOperation? operation,
        string? userId, string? tenantId,
        CancellationToken ct = default);

    /// <summary>
    /// Narrows the match further by operation string and rule source, so a rule from one source can
    /// be removed without touching the other sources.
    /// </summary>
    Task<int> RemoveRuleAsync(
        string pluginName, string capability, PluginOperation? operation,
        string? operationString, ConsentRuleSource source,
        string? userId, string? tenantId,
        CancellationToken ct = default);

    /// <summary>
    /// <c>userId</c> null, <c>tenantId</c> non-null -> personal rules of every
    /// Login in the Space. Both non-null -> rows scoped to both. Both null ->
    /// rows where both are NULL (bare-default tier).
    /// </summary>
    Task<IReadOnlyList<ConsentRule>> ListAllAsync(
        string? userId, string? tenantId, CancellationToken ct = default);

    /// <summary>
    /// Same scoping as ListAllAsync: both null addresses the bare-default tier.
    /// </summary>
    Task SetBulkAsync(
        IEnumerable<ConsentRule> rules, string? userId, string? tenantId,
        CancellationToken ct = default);

    /// <summary>
    /// Atomic bulk replace for per-user and bare-default rule sets. Replaces every
    /// row matching <paramref name="userId"/>/<paramref name="tenantId"/> and
    /// <paramref name="pluginName"/> for which <paramref name="keepPredicate"/> is false
    /// with the rules in <paramref name="newRules"/>, without leaving partial state.
    /// </summary>
    /// <param name="pluginName">Plugin scope — rows for other plugins are untouched.</param>
    /// <param name="userId">
    /// Login scope. Null alongside <paramref name="tenantId"/> null addresses
    /// the bare-default tier; non-null targets the per-user rows (same semantics as
    /// <see cref="GetRulesAsync(string, string?, string?, CancellationToken)"/>).
    /// </param>
    /// <param name="tenantId">Optional Space scope.</param>
    /// <param name="keepPredicate">Predicate for rows to KEEP. Rows that fail the predicate are deleted before <paramref name="newRules"/> are inserted.</param>
    /// <param name="newRules">Rules to persist together with the deletions. The caller is responsible for de-duping against kept rows.</param>
    Task ReplaceUserRulesAsync(
        string pluginName, string? userId, string? tenantId,
        Func<ConsentRule, bool> keepPredicate,
        IEnumerable<ConsentRule>? newRules = null,
        CancellationToken ct = default);

    /// <summary>
    /// Raised after mutating calls, carrying the plugin name whose rules changed.
    /// Optional — no subscribers is fine.
    /// </summary>
    event Action<string>? RulesChanged;
}
