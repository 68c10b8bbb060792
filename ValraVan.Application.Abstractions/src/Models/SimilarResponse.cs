namespace ValraVan.Application.Abstractions.Models;

/// <summary>DTO for <c>similar</c> results.</summary>
public record SimilarResponse(
    string Query,
    int TotalResults,
    IReadOnlyList<SimilarResult> Results,
    FocusGraphInfo Graph,
    long DurationMs);
