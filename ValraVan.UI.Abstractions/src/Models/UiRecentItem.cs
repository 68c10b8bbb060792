/*
 * Immutable record naming a recently updated item by key, type and update time.
 */
using System;

namespace ValraVan.UI.Abstractions.Models;

public record UiRecentItem(
    string ItemKey,
    string Type,
    DateTime UpdatedAt);
