namespace ValraVan.Application.Abstractions.Models;

/// <summary>Aggregate response.</summary>
public record AggregateResponse(
    string Focus,
    int ItemsProcessed,
    string DigestId,
    string Status,
    long DurationMs);
