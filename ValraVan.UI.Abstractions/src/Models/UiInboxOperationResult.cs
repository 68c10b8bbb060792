namespace ValraVan.UI.Abstractions.Models;

/// <summary>Outcome of an inbox item operation: success with an optional message, or an error.</summary>
public sealed record UiInboxOperationResult
{
    public bool Success { get; init; }
    public string? Message { get; init; }
    public string? Error { get; init; }
}
