/*
 * Record for the result of a forget request: an id, a status string and a duration in
 * milliseconds.
 */
namespace ValraVan.Application.Abstractions.Models;

public record ForgetResponse(
    string Id,
    string Status,
    long DurationMs);
