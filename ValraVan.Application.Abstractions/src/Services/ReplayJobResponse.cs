/*
 * Init-only record of a replay job's identifier, status, event count and target.
 */
namespace ValraVan.Application.Abstractions.Services;

public record ReplayJobResponse
{
    public string JobId { get; init; } = string.Empty;
    public string Status { get; init; } = string.Empty;
    public int EventCount { get; init; }
    public string Target { get; init; } = string.Empty;
    /// <summary>
    /// The only nullable member; the other strings default to empty rather than null.
    /// </summary>
    public string? Message { get; init; }
}
