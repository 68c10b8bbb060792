/*
 * Describes a link created between two graph nodes, with their titles, confidence and elapsed
 * milliseconds.
 */
namespace ValraVan.Application.Abstractions.Models;

public record GraphLinkResponse(
    string LinkId, string SourceId, string TargetId,
    string Relationship, bool Bidirectional, double Confidence,
    string LinkType, string Reason, DateTime CreatedAt,
    string SourceTitle, string TargetTitle, long DurationMs);
