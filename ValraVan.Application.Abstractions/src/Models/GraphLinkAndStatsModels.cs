using System;
using System.Collections.Generic;

namespace ValraVan.Application.Abstractions.Models;

/// <summary>
/// Represents a link between two experiences in the ValraVan graph.
/// </summary>
public record GraphLink(
    string SourceId,
    string TargetId,
    string Relationship,
    string LinkType,
    double Confidence,
    double? Distance,
    IReadOnlyList<string> SharedTags);

/// <summary>
/// Request for graph statistics.
/// </summary>
public record GraphStatsRequest;

/// <summary>
/// Response with graph statistics.
/// </summary>
public record GraphStatsResponse(
    int TotalExperiences,
    int TotalLinks,
    int HardLinks,
    int StrongLinks,
    int SoftLinks,
    double AverageLinksPerExperience,
    int ExperiencesNeedingRecomputation,
    DateTime? LastComputationRun,
    long DurationMs);

/// <summary>
/// Request to manually link two experiences.
/// </summary>
public record GraphLinkRequest(
    string SourceId,
    string TargetId,
    string Relationship = "related",
    bool Bidirectional = true,
    string? Reason = null);
