using System;

namespace ValraVan.Application.Abstractions.Models;

/// <summary>
/// Summary of a focus from focus.list operation.
/// </summary>
public record FocusSummary(
    string Key,
    string Title,
    int ItemCount,
    DateTime LastUpdated,
    double? Distance,
    bool IsCurrent
);
