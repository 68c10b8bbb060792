using System;

namespace ValraVan.CollectiveOps.Abstractions;

/// <summary>A residual predicate with a completion threshold and optional deadline.</summary>
public sealed record Goal(
    string? TargetPredicate,
    double CompletionThreshold,
    DateTimeOffset? Deadline,
    string? Owner)
{
    /// <summary>
    /// Requires full completion (threshold 1.0) with no deadline or owner; a null predicate is kept
    /// as null.
    /// </summary>
    public static Goal AllOf(string? predicate = null) =>
        new(predicate, CompletionThreshold: 1.0, Deadline: null, Owner: null);
}

/// <summary>How an election aggregates per-member predicate evaluations.</summary>
public sealed record ElectionSpec(
    string? Predicate,
    ElectionMode Mode = ElectionMode.Snapshot);
