/*
 * Immutable record holding an inbox rule's matching fields, with sources and content types kept as
 * unparsed strings.
 */
using System.Text.Json;
using ValraVan.Domain.Inbox;

namespace ValraVan.Application.Abstractions.Inbox;

/// <summary>
/// Record equality compares all eight members, including the string fields by their exact text.
/// </summary>
public sealed record InboxRuleRecord(
    System.Guid Id,
    string Name,
    string SourcesJson,
    string ContentTypesJson,
    string? TitlePattern,
    string? CorrelationTemplate,
    string RuleType,
    string Category);
