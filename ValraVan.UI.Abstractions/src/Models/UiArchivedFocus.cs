/*
 * Immutable value record describing an archived focus: its key, title, mode, item count and
 * decision time.
 */
using System;

namespace ValraVan.UI.Abstractions.Models;

public record UiArchivedFocus(
    string Key,
    string Title,
    string Mode,
    int ItemCount,
    DateTime DecidedAt);
