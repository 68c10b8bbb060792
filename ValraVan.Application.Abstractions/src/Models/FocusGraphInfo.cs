/*
 * Immutable snapshot of a focus graph's size, timestamps and recenter count.
 */
namespace ValraVan.Application.Abstractions.Models;

public record FocusGraphInfo(
    string FocusKey,
    string CenterText,
    int NodeCount,
    int EdgeCount,
    DateTime CreatedAt,
    DateTime LastAccessedAt,
    int RecenterCount);
