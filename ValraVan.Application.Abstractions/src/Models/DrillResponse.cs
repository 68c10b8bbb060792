using System;
using System.Collections.Generic;

namespace ValraVan.Application.Abstractions.Models;

/// <summary>
/// Result of a drill_down operation. Contains the full details of the experience
/// plus the IDs of its parents and children in the experience graph, so the agent
/// can continue navigating without additional queries.
/// </summary>
public record DrillResponse(
string? Id,
string? Source,
string? Title,
string? Content,
string? Category,
string? Tags,
IReadOnlyList<string>? ParentIds,
IReadOnlyList<string>? ChildIds,
DateTime CreatedAt,
DateTime UpdatedAt,
long DurationMs,
IReadOnlyList<DrillGraphLink>? OutgoingLinks = null,
IReadOnlyList<DrillGraphLink>? IncomingLinks = null,
DateTime? LinksComputedAt = null,
string? Description = null,
string? Problem = null,
string? Solution = null,
string? Outcome = null,
string? CodeExample = null,
IReadOnlyList<string>? RelatedFiles = null,
IReadOnlyList<string>? RelatedTools = null,
IReadOnlyList<string>? RelatedErrors = null,
double? ConfidenceScore = null,
int? UsageCount = null,
DateTime? LastRecalledAt = null,
int? PositiveFeedback = null,
int? NegativeFeedback = null,
string? ProjectContext = null,
string? CreatedBy = null,
string? SupersedesId = null,
string? EntityKey = null,
IReadOnlyList<string>? AlternativeIds = null,
DrillAttribution? Attribution = null,
IReadOnlyList<DrillAttribution>? Contributors = null,
DrillExperienceContext? Context = null,
bool? IsEmbedded = null);
