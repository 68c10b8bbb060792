using System.Collections.Generic;

namespace ValraVan.CollectiveOps.Abstractions;

/// <summary>A discovered operation member: its reference, a status token and named fields.</summary>
public sealed record CollectiveOpCandidate(
    MemberRef? Member,
    string? Status,
    IReadOnlyDictionary<string, object> Fields);
