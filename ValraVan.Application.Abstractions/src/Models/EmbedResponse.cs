namespace ValraVan.Application.Abstractions.Models;

/// <summary>Embedding response.</summary>
public record EmbedResponse(
    int Processed,
    int Failed,
    int Remaining,
    long DurationMs);
