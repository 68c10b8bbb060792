/*
 * Decides whether an inbox item needs approval and whether the caller may give it, using the
 * tenant's enabled approval-gate rules. The three public entry points all end in EvaluateCoreAsync
 * and differ only in how the caller is built: from the ambient identity, or from an explicit
 * scope. Rules are tried in the order the store returns them. The first rule whose source,
 * content-type and pattern filters all match decides the result. With no tenant, no rules or no
 * matching rule, the item is Open.
 */
using ValraVan.Application.Abstractions.Inbox;
using ValraVan.Plugin.Abstractions;
using ValraVan.SharedKernel.Approvals;
using ValraVan.UI.Abstractions;
using System.Text.RegularExpressions;

namespace ValraVan.Api.Services;

public sealed class InboxApprovalGate : IInboxApprovalGate
{
    private readonly IInboxRuleAdminStore _store;
    private readonly IIdentityContext _identity;

    public InboxApprovalGate(IInboxRuleAdminStore store, IIdentityContext identity)
    {
        _store    = store;
        _identity = identity;
    }

    public Task<InboxGateDecision> EvaluateForItemAsync(InboxItem item, CancellationToken ct = default)
        => EvaluateAsync(item.Source ?? string.Empty, item.ContentType, item.Title, item.Summary,
            item.UserId, ct);

    /// <summary>
    /// Rebuilt from the identity context on every access, with its role and group checks passed
    /// through as delegates.
    /// </summary>
    private Principal Ambient => new(_identity.TenantId, _identity.UserId, _identity.IsInRole, _identity.IsInGroup);

    public Task<InboxGateDecision> EvaluateForScopeAsync(
        ScopeContext scope, InboxItem item, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(scope);
        ArgumentNullException.ThrowIfNull(item);
        // Groups are normalized on both sides and compared ordinally. Roles compare
        // case-insensitively without normalization, so a scope role "Admin" satisfies a target
        // "admin".
        var groups = scope.Groups.Select(ApproverTargets.NormalizeGroup)
                                 .ToHashSet(StringComparer.Ordinal);
        var roles  = scope.Roles.ToHashSet(StringComparer.OrdinalIgnoreCase);
        var caller = new Principal(scope.TenantId, scope.UserId,
                                   InRole:  role  => roles.Contains(role),
                                   InGroup: group => groups.Contains(ApproverTargets.NormalizeGroup(group)));
        return EvaluateCoreAsync(caller, item.Source ?? string.Empty, item.ContentType,
            item.Title, item.Summary, item.UserId, ct);
    }

    public Task<InboxGateDecision> EvaluateAsync(
        string source, string contentType, string title, string summary,
        string rowOwnerUserId, CancellationToken ct = default)
        => EvaluateCoreAsync(Ambient, source, contentType, title, summary, rowOwnerUserId, ct);

    private async Task<InboxGateDecision> EvaluateCoreAsync(
        Principal caller, string source, string contentType,
        string title, string summary, string rowOwnerUserId, CancellationToken ct = default)
    {
        var tenantId = caller.TenantId;
        if (string.IsNullOrEmpty(tenantId))
            return InboxGateDecision.Open;

        var rules = await _store.ListEnabledApprovalGatesAsync(tenantId, ct);
        if (rules.Count == 0) return InboxGateDecision.Open;

        // The pattern runs against the title and summary joined by a space, so it can match text
        // from either one.
        var haystack = (title + " " + summary).Trim();

        // The first matching rule wins at once, and later rules are never consulted, even ones
        // that would let this caller approve.
        foreach (var rule in rules)
        {
            if (!Matches(rule.SourcesJson, source)) continue;
            if (!MatchesContentType(rule.ContentTypesJson, contentType)) continue;

            if (!string.IsNullOrWhiteSpace(rule.TitlePattern) &&
                !RegexMatch(rule.TitlePattern, haystack))
                continue;

            var targets = ParseTargets(rule.ApproverTargetsJson);
            bool canApprove = targets.Any(t => CallerMatches(caller, t, rowOwnerUserId));
            return new InboxGateDecision(RequiresApproval: true, CallerCanApprove: canApprove);
        }

        return InboxGateDecision.Open;
    }

    /// <summary>
    /// DocumentOwner ignores the target's value and compares the caller with the row owner. An
    /// empty caller id never matches a UserId or DocumentOwner target.
    /// </summary>
    private static bool CallerMatches(Principal caller, ApproverTarget t, string ownerUserId) =>
        t.Type switch
        {
            ApproverTargetType.Role  => caller.InRole(t.Value),
            ApproverTargetType.Group => caller.InGroup(t.Value),
            ApproverTargetType.UserId => !string.IsNullOrEmpty(caller.UserId) &&
                                        string.Equals(caller.UserId, t.Value, StringComparison.Ordinal),
            ApproverTargetType.DocumentOwner => !string.IsNullOrEmpty(caller.UserId) &&
                                        !string.IsNullOrEmpty(ownerUserId) &&
                                        string.Equals(caller.UserId, ownerUserId, StringComparison.Ordinal),
            _ => false,
        };

    private static bool Matches(string jsonList, string value)
    {
        var items = SafeJsonList(jsonList);
        // An empty or unreadable list puts no restriction on this field.
        return items.Count == 0 || items.Any(s => string.Equals(s, value, StringComparison.OrdinalIgnoreCase));
    }

    private static bool MatchesContentType(string jsonList, string contentType)
    {
        var items = SafeJsonList(jsonList);
        if (items.Count == 0) return true;
        // Every ".aggregate." segment collapses to a dot, so a rule listing "github.pr" also
        // matches "github.aggregate.pr".
        var stripped = contentType.Replace(".aggregate.", ".", StringComparison.OrdinalIgnoreCase);
        return items.Any(s =>
            string.Equals(s, contentType, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(s, stripped, StringComparison.OrdinalIgnoreCase));
    }

    private static bool RegexMatch(string pattern, string haystack)
    {
        try
        {
            // The 50 ms timeout bounds tenant-supplied patterns; a timeout or an invalid pattern
            // counts as a match, so that rule still gates the item.
            return Regex.IsMatch(haystack, pattern,
                RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(50));
        }
        catch { return true; }
    }

    /// <summary>
    /// Entries have the form "type:value". The type is parsed case-insensitively, and the value is
    /// the trimmed text after the first colon, so "userid:a:b" gives (UserId, "a:b"). Entries with
    /// no colon or an unknown type are dropped.
    /// </summary>
    internal static IReadOnlyList<ApproverTarget> ParseTargets(string json)
    {
        var raw = SafeJsonList(json);
        var result = new List<ApproverTarget>(raw.Count);
        foreach (var s in raw)
        {
            var idx = s.IndexOf(':');
            if (idx < 0) continue;
            var typeStr = s[..idx].Trim();
            var value = s[(idx + 1)..].Trim();
            if (Enum.TryParse<ApproverTargetType>(typeStr, ignoreCase: true, out var type))
                result.Add(new ApproverTarget(type, value));
        }
        return result;
    }

    private static List<string> SafeJsonList(string json)
    {
        // Null, whitespace, "[]", a JSON null and malformed JSON all give an empty list, so stored
        // rule data never throws here.
        if (string.IsNullOrWhiteSpace(json) || json == "[]") return [];
        try { return System.Text.Json.JsonSerializer.Deserialize<List<string>>(json) ?? []; }
        catch { return []; }
    }

    /// <summary>
    /// Role and group membership are predicates, so ambient and scope-based callers are checked the
    /// same way.
    /// </summary>
    private sealed record Principal(string TenantId, string UserId,
                                     Func<string, bool> InRole, Func<string, bool> InGroup);
}
