/*
 * A plain settable bag whose defaults are: notifications and focus-session autosave on,
 * "technical" communication style, "explore" focus mode, at most 100 focus items, primer not
 * dismissed, and both timestamps set to UTC construction time.
 */
namespace ValraVan.Application.Interfaces;

/// <summary>
/// A user's own stored preferences (profile, notification and focus settings, UI stamps).
/// </summary>
public class UserPreferences
{
    public string? DisplayName { get; set; }
    public List<string> Skills { get; set; } = [];
    public string CommunicationStyle { get; set; } = "technical";
    public List<string> Values { get; set; } = [];
    public bool Notifications { get; set; } = true;
    public bool AutoSaveFocusSessions { get; set; } = true;
    public string DefaultFocusMode { get; set; } = "explore";
    public int MaxFocusItems { get; set; } = 100;
    public bool WorkspacePrimerDismissed { get; set; }
    public DateTime? InboxLastSeenAt { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
}
