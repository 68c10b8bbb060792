/*
 * Immutable record for one similarity match, carrying its source, score and usage count.
 */
namespace ValraVan.Application.Abstractions.Models;

public record SimilarResult(string Source, string Key, string Title, string Tags, string Preview,
    double Score, string Category, int UsageCount);
