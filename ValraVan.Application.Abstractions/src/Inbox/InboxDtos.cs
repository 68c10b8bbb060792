using System.Text.Json;
using ValraVan.Domain.Inbox;

namespace ValraVan.Application.Abstractions.Inbox;

/// <summary>
/// A past experience related to an inbox item. Score and ExactMatch are set independently and
/// nothing here keeps them consistent, so callers needing an exact match should read ExactMatch
/// rather than infer it from Score.
/// </summary>
public sealed record InboxRelatedExperience(
    string Id,
    string Title,
    string Category,
    double Score,
    bool ExactMatch);

/// <summary>
/// Raw persistence-facing slice of <c>InboxRule</c>, carried across the
/// <c>IInboxRuleStore</c> boundary.
/// </summary>
public sealed record InboxRuleData(
    System.Guid Id,
    string TenantId,
    string Name,
    string SourcesJson,
    string ContentTypesJson,
    string? TitlePattern,
    string? CorrelationTemplate,
    string RuleType,
    string Category,
    string? ApproverTargetsJson,
    string? ViewFilterJson,
    int Priority,
    bool Enabled,
    System.DateTime CreatedAt,
    System.DateTime? UpdatedAt);

/// <summary>
/// Raw persistence-facing slice of <c>InboxItem</c> for the category-level
/// lifecycle invariant, carried across <c>IInboxItemStore</c>.
/// </summary>
public sealed record InboxItemCategoryRow(
    System.Guid Id,
    string Title,
    string? Summary,
    string Source,
    string ContentType,
    string? Category,
    string? CorrelationId);
