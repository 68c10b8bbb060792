/*
 * Reports whether the link with that id was removed, and the elapsed milliseconds.
 */
namespace ValraVan.Application.Abstractions.Models;

public record GraphUnlinkResponse(
    string LinkId, bool Removed, long DurationMs);
