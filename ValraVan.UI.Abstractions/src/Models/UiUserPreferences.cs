/*
 * Mutable user settings whose property initializers supply the defaults until callers assign
 * values.
 */
namespace ValraVan.UI.Abstractions.Models;

public sealed class UiUserPreferences
{
    public bool Notifications { get; set; } = true;
    public bool AutoSaveFocusSessions { get; set; } = true;
    public string DefaultFocusMode { get; set; } = "explore";
    public int MaxFocusItems { get; set; } = 100;
}
