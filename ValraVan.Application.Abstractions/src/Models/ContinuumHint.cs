/*
 * Immutable record pairing a hint's identity and category with a numeric score.
 */
namespace ValraVan.Application.Abstractions.Models;

public record ContinuumHint(string Id, string Title, string Category, double Score);
