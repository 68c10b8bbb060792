using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using ValraVan.UI.Abstractions.Models;

namespace ValraVan.UI.Abstractions.Services;

/// <summary>UI-side facade for managing Inbox rules: the content-type source, the
/// allowed-fields sidebar, expression validation, the rule lineup, a
/// match count, save, category recompute and cleanup.</summary>
public interface IUiInboxRuleService
{
    /// <summary>
    /// Every rule in the current lineup.
    /// </summary>
    Task<IReadOnlyList<UiInboxRule>> ListAsync(CancellationToken ct = default);

    /// <summary>The single-content-type dropdown source.</summary>
    Task<IReadOnlyList<UiInboxContentType>> GetContentTypesAsync(CancellationToken ct = default);

    /// <summary>The allowed-fields sidebar. Empty filters = global union.</summary>
    Task<IReadOnlyList<UiInboxField>> GetFieldsAsync(
        string? source = null,
        string? contentType = null,
        CancellationToken ct = default);

    /// <summary>Parse-only validation, server-side (the "✓ / ✗ check expression" button).
    /// Returns an error message, or null when valid.</summary>
    Task<string?> ValidateExpressionAsync(string expression, CancellationToken ct = default);

    /// <summary>Count of rows the filter currently selects.</summary>
    Task<int> CountMatchesAsync(UiInboxViewFilter filter, CancellationToken ct = default);

    /// <summary>Returns the new/preserved rule id.</summary>
    Task<Guid> CreateAsync(UiInboxRule rule, CancellationToken ct = default);
    /// <summary>
    /// False when the rule is absent.
    /// </summary>
    Task<bool> UpdateAsync(UiInboxRule rule, CancellationToken ct = default);
    /// <summary>
    /// False when no rule has that id; rows keep their category until ClearCategoryAsync.
    /// </summary>
    Task<bool> DeleteAsync(Guid id, CancellationToken ct = default);

    /// <summary>Recompute every persisted row's category from the current rule lineup.
    /// Returns rows whose category changed.</summary>
    Task<int> RecomputeAsync(CancellationToken ct = default);

    /// <summary>Distinct persisted categories with row counts for the delete-cascade
    /// prompt.</summary>
    Task<IReadOnlyList<UiCategoryUsage>> CategoriesInUseAsync(CancellationToken ct = default);

    /// <summary>Blank a deleted category on every persisted row still carrying it;
    /// returns rows changed.</summary>
    Task<int> ClearCategoryAsync(string category, CancellationToken ct = default);

    /// <summary>Draft-vs-sample test evaluation.</summary>
    UiInboxRuleTestResult Test(
        UiInboxRule rule,
        string sampleTitle,
        string? sampleSummary = null);
}

/// <summary>A persisted category and how many rows carry it.</summary>
public sealed record UiCategoryUsage(string Category, int Rows);
