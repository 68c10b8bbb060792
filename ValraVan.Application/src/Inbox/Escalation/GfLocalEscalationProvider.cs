using ValraVan.Application.Abstractions.Focus;
using ValraVan.Application.Abstractions.Inbox.Escalation;
using ValraVan.Plugin.Abstractions;

namespace ValraVan.Application.Inbox.Escalation;

/// <summary>
/// The built-in <c>gf</c> escalation destination provider. It keeps
/// the endpoint's existing local behaviour exactly — no remote call,
/// no credentials check: it lists the tenant's default-focus owners
/// filtered by the query, and submission targets the notification
/// queue (the endpoint assembles that detail; this provider only
/// supplies the target list).
///
/// Priorities are ValraVan's own policy vocabulary.
///
/// See docs/SPECIFICATION-INBOX.md §8.2, §9.14.
/// </summary>
public sealed class GfLocalEscalationProvider : IEscalationDestinationProvider
{
    /// <summary>
    /// The ids are the values a submission carries; the display names are only labels. Order runs
    /// from lowest to highest, and the list is always these four.
    /// </summary>
    private static readonly IReadOnlyList<EscalationPriorityOption> GfPriorities =
        [
            new EscalationPriorityOption("low", "Low"),
            new EscalationPriorityOption("medium", "Medium"),
            new EscalationPriorityOption("high", "High"),
            new EscalationPriorityOption("urgent", "Urgent")
        ];

    // Keep the dropdown snappy.
    private const int MaxResults = 20;

    private readonly IDefaultFocusOwnerRegistry _owners;

    public GfLocalEscalationProvider(IDefaultFocusOwnerRegistry owners)
    {
        _owners = owners;
    }

    public string ChannelKey => "gf";

    public string DisplayName => "ValraVan";

    public bool IsCrossChannel => false;

    public bool AppliesTo(EscalationContext ctx) => true;

    public bool IsActive(EscalationContext ctx) => true;

    public Task<bool> IsConfiguredAsync(
        EscalationContext ctx,
        ScopeContext scope,
        CancellationToken ct = default) =>
        // Local notifications are always available.
        Task.FromResult(true);

    public async Task<IReadOnlyList<EscalationTarget>> SearchTargetsAsync(
        EscalationContext ctx,
        string query,
        ScopeContext scope,
        CancellationToken ct = default)
    {
        // Without a tenant there is no owner list to ask for, so this returns an empty list before
        // touching the registry.
        if (string.IsNullOrEmpty(scope.TenantId))
        {
            return Array.Empty<EscalationTarget>();
        }

        IReadOnlyList<DefaultFocusOwner> owners =
            await _owners.ListOwnersAsync(scope.TenantId, ct).ConfigureAwait(false);

        // A null or blank query is treated as no filter, so every owner is returned, up to
        // MaxResults.
        string q = (query ?? string.Empty).Trim();
        IEnumerable<DefaultFocusOwner> filtered = owners;
        if (q.Length > 0)
        {
            // An owner matches if the query appears in either the email or the user id, ignoring
            // case. A missing field simply fails to match and does not throw.
            filtered = owners.Where(o =>
                (o.Email?.Contains(q, StringComparison.OrdinalIgnoreCase) == true)
                || (o.UserId?.Contains(q, StringComparison.OrdinalIgnoreCase) == true));
        }

        // Sorting comes before Take, so the 20 returned are the first 20 by email, not whichever
        // 20 the registry happened to list first. For example, 35 matching owners yield the 20
        // alphabetically first.
        return filtered
            .OrderBy(o => o.Email, StringComparer.OrdinalIgnoreCase)
            .Take(MaxResults)
            .Select(o => new EscalationTarget(
                Id: o.UserId,
                DisplayName: string.IsNullOrWhiteSpace(o.Email) ? o.UserId : o.Email,
                Kind: "user",
                Hint: null))
            .ToList();
    }

    public Task<IReadOnlyList<EscalationPriorityOption>> GetPriorityOptionsAsync(
        EscalationContext ctx,
        ScopeContext scope,
        CancellationToken ct = default) =>
        Task.FromResult(GfPriorities);
}
