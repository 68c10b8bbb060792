namespace ValraVan.Application.Abstractions.Models;

/// <summary>
/// Response from focus.preserve operation.
/// </summary>
public record FocusPreserveResponse(
    string FocusKey,
    string Status,
    string Mode,
    long DurationMs
);
