/*
 * Immutable records returned after cursor updates and decide operations, each pairing a focus key
 * and a string status code with a duration in milliseconds.
 */
namespace ValraVan.Application.Abstractions.Models;

public record CursorUpdateResponse(
    string FocusKey,
    string Op,          // "COLLABORATE" or "DECIDE"
    string Status,      // "DELIVERED", "NO_DELIVERY", "COMPLETED", "BLOCKED_ON_DECISIONS"
    long DurationMs);

public record FocusDecideResponse(
    string FocusKey,
    string Status,      // "COMPLETED", "BLOCKED_ON_DECISIONS"
    string? Synthesis,
    int AcceptedCount,
    int DeferredCount,
    int DismissedCount,
    long DurationMs);
