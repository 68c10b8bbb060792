/*
 * Record for the result of a remember request: key, type, focus, status, database id and a
 * duration in milliseconds.
 */
namespace ValraVan.Application.Abstractions.Models;

public record RememberResponse(
    string Key,
    string Type,
    string Focus,
    string Status,
    string DatabaseId,
    long DurationMs);
