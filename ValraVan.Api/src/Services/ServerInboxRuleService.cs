using System.Text.Json;
using System.Text.RegularExpressions;
using ValraVan.Application.Abstractions.Inbox;
using ValraVan.Application.Inbox;
using ValraVan.Infrastructure.Inbox;
using ValraVan.UI.Abstractions;
using ValraVan.UI.Abstractions.Services;

namespace ValraVan.Api.Services;

/// <summary>
/// Server implementation of <see cref="IUiInboxRuleService"/>. Tenant-scoped (no per-user
/// filter — a rule belongs to the tenant). Invalidates the per-tenant rule cache after
/// every write so the next item through <c>ApplyAsync</c> sees the new rules.
///
/// The regex preview compiles the pattern with a short match timeout so a
/// catastrophically-backtracking pattern can't hang the admin editor.
/// </summary>
public sealed class ServerInboxRuleService : IUiInboxRuleService
{
    private readonly IInboxRuleAdminStore _store;
    private readonly IIdentityContext _identity;
    private readonly IInboxRuleEngine _ruleEngine;
    private readonly IInboxService _inbox;
    private readonly IInboxFieldCatalog _fields;
    private readonly Microsoft.Extensions.Logging.ILogger<ServerInboxRuleService> _logger;

    public ServerInboxRuleService(
        IInboxRuleAdminStore store,
        IIdentityContext identity,
        IInboxRuleEngine ruleEngine,
        IInboxService inbox,
        IInboxFieldCatalog fields,
        Microsoft.Extensions.Logging.ILogger<ServerInboxRuleService> logger)
    {
        _store = store;
        _identity = identity;
        _ruleEngine = ruleEngine;
        _inbox = inbox;
        _fields = fields;
        _logger = logger;
    }

    /// <summary>
    /// Tenant-scoped count for this account. Asks the inbox for a single
    /// row (PageSize=1) and reads <see cref="ValraVan.Application.Abstractions.Inbox.InboxPagedResult.TotalCount"/>
    /// — the dropdown wants the match count, not the rows themselves. Returns <c>-1</c>
    /// on a hard failure (db down, account has no tenant scope, …) rather than throwing,
    /// so the dropdown can still open with its named options.
    /// </summary>
    public async Task<int> CountMatchesAsync(UiInboxViewFilter filter, CancellationToken ct = default)
    {
        try
        {
            var scope = _identity.ToInteractiveScope("system");
            // pageSize 1 is enough because only TotalCount is read. The single row is discarded.
            var paged = await _inbox.GetActiveAsync(scope, ToFilter(filter), page: 1, pageSize: 1, ct);
            return paged.TotalCount;
        }
        catch (Exception ex)
        {
            Microsoft.Extensions.Logging.LoggerExtensions.LogWarning(
                _logger, ex, "Could not count matches for a saved filter");
            // -1 means the count failed, so the dropdown can tell it apart from a real count of
            // zero.
            return -1;
        }
    }

    private static ValraVan.Application.Abstractions.Inbox.InboxFilter ToFilter(UiInboxViewFilter f)
        // The whole mapping lives in SavedViewFilter so the client-side dropdown
        // and the server preview can't drift apart.
        => SavedViewFilter.ToFilter(f);

    /// <summary>
    /// Whitespace-only strings count as blank and become null.
    /// </summary>
    private static string? NullIfBlank(string? s) => string.IsNullOrWhiteSpace(s) ? null : s;

    public async Task<IReadOnlyList<UiInboxContentType>> GetContentTypesAsync(CancellationToken ct = default)
    {
        try
        {
            var scope = _identity.ToInteractiveScope("system");
            var rows = await _inbox.ListContentTypesAsync(scope, ct);
            // OnAggregates and OnEvents are passed through as-is for the editor to use as hints.
            return rows.Select(t => new UiInboxContentType(t.Value, t.OnAggregates, t.OnEvents)).ToList();
        }
        catch (Exception ex)
        {
            // Failure here only weakens the editor's autocomplete; the box is still free text.
            Microsoft.Extensions.Logging.LoggerExtensions.LogWarning(_logger, ex, "Could not list content types; the editor's box stays free text");
            // An empty list, not null, so callers can enumerate without a check.
            return Array.Empty<UiInboxContentType>();
        }
    }

    public Task<IReadOnlyList<UiInboxField>> GetFieldsAsync(
        string? source = null, string? contentType = null, CancellationToken ct = default)
    {
        // Deliberately not tenant-scoped: the catalog is static metadata about the inbox read
        // model's shape, not the tenant's data, and a rule is stored per tenant.
        return Task.FromResult<IReadOnlyList<UiInboxField>>(_fields.Offer(source, contentType)
            .Select(f => new UiInboxField(f.Source, f.Path, f.Field.Label, f.Field.Kind.ToString(), f.Field.Values, f.Field.AppliesTo, f.Field.AggregatePath))
            .ToList());
    }

    /// <summary>
    /// Reuses the compiler the engine itself runs rules through, so the editor's live verdict
    /// can't disagree with what the server will later do with the same text.
    /// </summary>
    public Task<string?> ValidateExpressionAsync(string expression, CancellationToken ct = default)
    {
        // A blank expression counts as valid. A null result means "no error", not "nothing
        // checked".
        if (string.IsNullOrWhiteSpace(expression))
        {
            return Task.FromResult<string?>(null);
        }

        try
        {
            // Only the compile step matters here. The compiled result is discarded, and a failure
            // surfaces as InboxExpressionException, whose message goes to the editor.
            InboxExpressionCompiler.Compile(expression);
            return Task.FromResult<string?>(null);
        }
        catch (InboxExpressionException ex)
        {
            return Task.FromResult<string?>(ex.Message);
        }
    }

    public async Task<IReadOnlyList<UiInboxRule>> ListAsync(CancellationToken ct = default)
    {
        var tenantId = _identity.TenantId;
        // No tenant yields an empty list rather than an error, matching the other tenant-scoped
        // reads.
        if (string.IsNullOrEmpty(tenantId)) return Array.Empty<UiInboxRule>();

        var rows = await _store.ListByTenantAsync(tenantId, ct);
        return rows.Select(Map).ToList();
    }

    public async Task<Guid> CreateAsync(UiInboxRule rule, CancellationToken ct = default)
    {
        // Create throws without a tenant, but update and delete return false. A new rule can't be
        // stored with no owning tenant.
        var tenantId = _identity.TenantId ?? throw new InvalidOperationException("Tenant context required.");
        var id = await _store.CreateAsync(ToData(rule, tenantId), ct);
        // Invalidate after the write commits, so the engine reloads rules that include the new
        // one.
        Invalidate(tenantId);
        Microsoft.Extensions.Logging.LoggerExtensions.LogInformation(_logger, "InboxRule {Id} created for tenant {Tenant}: {Name}", id, tenantId, rule.Name);
        return id;
    }

    public async Task<bool> UpdateAsync(UiInboxRule rule, CancellationToken ct = default)
    {
        var tenantId = _identity.TenantId;
        if (string.IsNullOrEmpty(tenantId)) return false;
        var ok = await _store.UpdateAsync(ToData(rule, tenantId), ct);
        // The cache is invalidated only when the store reports a row was updated, so a miss leaves
        // the cache untouched.
        if (!ok) return false;
        Invalidate(tenantId);
        Microsoft.Extensions.Logging.LoggerExtensions.LogInformation(_logger, "InboxRule {Id} updated for tenant {Tenant}", rule.Id, tenantId);
        return true;
    }

    public async Task<bool> DeleteAsync(Guid id, CancellationToken ct = default)
    {
        var tenantId = _identity.TenantId;
        if (string.IsNullOrEmpty(tenantId)) return false;

        // A CategoryMark rule's stamped value lives on every row the rule touched, not on the rule:
        // delete only the rule and "Reviewed" stays on all of them, still listed in
        // CategoriesInUseAsync — assigned by nothing, cleanable from nowhere the moment its
        // last CategoryMark rule goes. Read the rule first and, if it stamped one, strip
        // that category off the rows too.
        var existing = await _store.ListByTenantAsync(tenantId, ct);
        // Read the rule before deleting it; once the delete commits, its Category and RuleType
        // can't be read back. doomed stays null if the id isn't in this tenant's list, and then no
        // category is cleared.
        var doomed = existing.FirstOrDefault(r => r.Id == id);

        // The delete is keyed by both id and tenant, so an id from another tenant returns false
        // and nothing below runs.
        var ok = await _store.DeleteAsync(id, tenantId, ct);
        if (ok)
        {
            Invalidate(tenantId);
            Microsoft.Extensions.Logging.LoggerExtensions.LogInformation(_logger, "InboxRule {Id} deleted for tenant {Tenant}", id, tenantId);

            if (doomed is not null
                && string.Equals(doomed.RuleType, InboxRuleType.CategoryMark.ToString(), StringComparison.Ordinal)
                && !string.IsNullOrWhiteSpace(doomed.Category)
                && !existing.Any(r => r.Id != id
                    && string.Equals(r.RuleType, InboxRuleType.CategoryMark.ToString(), StringComparison.Ordinal)
                    && string.Equals(r.Category, doomed.Category, StringComparison.Ordinal)))
            {
                // Runs only after a successful delete of the last CategoryMark rule with that non-blank
                // Category. It strips that category from every row of the tenant that carries it,
                // and the count is logged only when it is above zero.
                var cleared = await _store.ClearCategoryAsync(tenantId, doomed.Category, ct);
                if (cleared > 0)
                {
                    Microsoft.Extensions.Logging.LoggerExtensions.LogInformation(_logger,
                        "Cleared category '{Category}' from {Count} row(s) with the rule that stamped it",
                        doomed.Category, cleared);
                }
            }
        }

        return ok;
    }

    public async Task<IReadOnlyList<UiCategoryUsage>> CategoriesInUseAsync(CancellationToken ct = default)
    {
        var tenantId = _identity.TenantId;
        if (string.IsNullOrEmpty(tenantId)) return Array.Empty<UiCategoryUsage>();

        var rows = await _store.CategoriesInUseAsync(tenantId, ct);
        return rows.Select(r => new UiCategoryUsage(r.Category, r.Count)).ToList();
    }

    public async Task<int> ClearCategoryAsync(string category, CancellationToken ct = default)
    {
        var tenantId = _identity.TenantId;
        // A missing tenant or a blank category clears nothing and returns 0 without calling the
        // store.
        if (string.IsNullOrEmpty(tenantId) || string.IsNullOrWhiteSpace(category)) return 0;

        var n = await _store.ClearCategoryAsync(tenantId, category, ct);
        Microsoft.Extensions.Logging.LoggerExtensions.LogInformation(_logger, "Cleared category '{Category}' from {Count} row(s) for tenant {Tenant}", category, n, tenantId);
        return n;
    }

    public UiInboxRuleTestResult Test(UiInboxRule rule, string sampleTitle, string? sampleSummary = null)
    {
        // A blank pattern is rejected before Regex is built, so an empty pattern can't report a
        // match on every sample.
        if (string.IsNullOrWhiteSpace(rule.TitlePattern))
            return new UiInboxRuleTestResult(false, null, "Title pattern is empty.");

        System.Text.RegularExpressions.Regex regex;
        try
        {
            // A short match timeout keeps an admin's paste-built pattern from stalling
            // the category preview.
            regex = new System.Text.RegularExpressions.Regex(
                rule.TitlePattern,
                System.Text.RegularExpressions.RegexOptions.Compiled
                | System.Text.RegularExpressions.RegexOptions.CultureInvariant,
                TimeSpan.FromMilliseconds(50));
        }
        catch (Exception ex)
        {
            // A pattern that won't compile comes back as a message in the result instead of an
            // exception, so the editor can show it inline.
            return new UiInboxRuleTestResult(false, null, $"Regex compile error: {ex.Message}");
        }

        // Title and summary are joined with one space so the pattern can match across both. The
        // trailing space from a null or empty summary is trimmed: "Build failed" plus null gives
        // "Build failed".
        var haystack = (sampleTitle + " " + (sampleSummary ?? "")).Trim();
        System.Text.RegularExpressions.Match match;
        try
        {
            match = regex.Match(haystack);
        }
        catch (System.Text.RegularExpressions.RegexMatchTimeoutException)
        {
            return new UiInboxRuleTestResult(false, null, "Regex match timed out on the sample.");
        }
        if (!match.Success)
            return new UiInboxRuleTestResult(false, null, null);

        // Fills each {name} placeholder in the template from the matching named group. Example:
        // pattern (?<ticket>\d+) on "Build 42 failed" with template "T-{ticket}" gives "T-42". A
        // placeholder with no matching group, or a group that didn't take part in the match, is
        // left as literal text, such as "{foo}".
        var key = System.Text.RegularExpressions.Regex.Replace(
            rule.CorrelationTemplate,
            @"\{([A-Za-z_][A-Za-z0-9_]*)\}",
            m =>
            {
                var name = m.Groups[1].Value;
                var grp = match.Groups[name];
                return grp.Success ? grp.Value : m.Value;
            });

        return new UiInboxRuleTestResult(true, key, null);
    }

    public async Task<int> RecomputeAsync(CancellationToken ct = default)
    {
        var tenantId = _identity.TenantId;
        if (string.IsNullOrEmpty(tenantId)) return 0;

        // The store hands over uncategorized rows, and this callback returns the category the
        // current rules would give each one. n is the number of rows the store reports as stamped.
        var n = await _store.RecomputeUncategorizedHeadsAsync(tenantId, row =>
        {
            // The draft carries only the fields copied from the row. Anything else the engine
            // reads will be at its default.
            var draft = new ValraVan.Application.Abstractions.Inbox.InboxItemDraft
            {
                Source = row.Source,
                ContentType = row.ContentType,
                Title = row.Title,
                Summary = row.Summary,
                Category = row.Category,
                CorrelationId = row.CorrelationId
            };
            // Rules run under this tenant, so recompute uses the same rule set that ApplyAsync
            // uses for new items.
            var applied = _ruleEngine.Apply(draft, tenantId);
            return applied.Category;
        }, ct);

        Microsoft.Extensions.Logging.LoggerExtensions.LogInformation(_logger, "InboxRule recompute stamped category on {Count} rows for tenant {Tenant}", n, tenantId);
        return n;
    }

    private void Invalidate(string tenantId)
    {
        // Only a ConfigInboxRuleEngine gets told. Any other engine keeps whatever rule state it
        // holds until it refreshes by its own means.
        if (_ruleEngine is ValraVan.Application.Inbox.ConfigInboxRuleEngine concrete)
        {
            concrete.InvalidateTenant(tenantId);
        }
    }

    private static InboxRuleData ToData(UiInboxRule rule, string tenantId) => new(
        Id: rule.Id,
        TenantId: tenantId,
        Name: rule.Name,
        SourcesJson: JsonSerializer.Serialize(rule.Sources),
        ContentTypesJson: JsonSerializer.Serialize(rule.ContentTypes),
        TitlePattern: rule.TitlePattern,
        CorrelationTemplate: rule.CorrelationTemplate,
        RuleType: NormalizeRuleType(rule.RuleType),
        Category: rule.Category,
        ApproverTargetsJson: JsonSerializer.Serialize(rule.ApproverTargets),
        // A rule with no view filter is stored as NULL rather than "{}", so the column
        // means what it says.
        ViewFilterJson: rule.ViewFilter is null ? null : JsonSerializer.Serialize(rule.ViewFilter),
        Priority: rule.Priority,
        Enabled: rule.Enabled,
        CreatedAt: rule.CreatedAt,
        UpdatedAt: rule.UpdatedAt);

    /// <summary>
    /// A blank stored RuleType reads back as Correlation, the same default NormalizeRuleType
    /// writes.
    /// </summary>
    internal static UiInboxRule Map(InboxRuleData e) => new()
    {
        Id = e.Id,
        Name = e.Name,
        Sources = SafeJsonList(e.SourcesJson),
        ContentTypes = SafeJsonList(e.ContentTypesJson),
        TitlePattern = e.TitlePattern,
        CorrelationTemplate = e.CorrelationTemplate,
        RuleType = string.IsNullOrWhiteSpace(e.RuleType) ? nameof(InboxRuleType.Correlation) : e.RuleType,
        Category = e.Category,
        ApproverTargets = SafeJsonList(e.ApproverTargetsJson),
        // Rows written before view filters existed are NULL, which round-trips as NULL.
        ViewFilter = string.IsNullOrWhiteSpace(e.ViewFilterJson) ? null : TryDeserializeViewFilter(e.ViewFilterJson),
        Priority = e.Priority,
        Enabled = e.Enabled,
        CreatedAt = e.CreatedAt,
        UpdatedAt = e.UpdatedAt
    };

    /// <summary>
    /// Canonicalises the stored discriminator so an older client posting no type, or a
    /// casing variant, never reaches the enum parse in the runtime engine and 500s the
    /// rule list. An unrecognised value falls back to <c>Correlation</c> — the same result
    /// a caller that never learned of this field gets.
    /// </summary>
    private static string NormalizeRuleType(string? value) =>
        Enum.TryParse<InboxRuleType>(value, ignoreCase: true, out var parsed)
            ? parsed.ToString()
            : nameof(InboxRuleType.Correlation);

    private static UiInboxViewFilter? TryDeserializeViewFilter(string json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;

        try
        {
            // Any exception, including malformed JSON, ends in the catch below and yields null.
            return JsonSerializer.Deserialize<UiInboxViewFilter>(json);
        }
        catch
        {
            // A corrupt filter is ignored rather than taking the whole list down — the rule
            // is still useful for the auto-assign side, which doesn't read this column.
            return null;
        }
    }

    private static List<string> SafeJsonList(string? json)
    {
        // Blank or "[]" short-circuits to an empty list. Malformed JSON or a JSON null also yields
        // an empty list instead of failing the whole mapping.
        if (string.IsNullOrWhiteSpace(json) || json == "[]") return new List<string>();
        try { return JsonSerializer.Deserialize<List<string>>(json) ?? new List<string>(); }
        catch { return new List<string>(); }
    }
}
