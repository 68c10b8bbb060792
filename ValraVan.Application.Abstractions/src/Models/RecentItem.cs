using System;

namespace ValraVan.Application.Abstractions.Models;

/// <summary>
/// Recently updated item of a focus.
/// </summary>
public record RecentItem(
    string FocusKey,
    string ItemKey,
    string Type,
    string Tags,
    DateTime UpdatedAt
);
