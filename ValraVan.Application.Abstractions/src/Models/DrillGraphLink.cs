/*
 * Immutable record for a link to another experience, with its relationship, link type and
 * confidence.
 */
namespace ValraVan.Application.Abstractions.Models;

/// <summary>
/// Only Distance and SharedTags may be null.
/// </summary>
public record DrillGraphLink(
    string ExperienceId,
    string Title,
    string Relationship,
    string LinkType,
    double Confidence,
    double? Distance,
    IReadOnlyList<string>? SharedTags);
