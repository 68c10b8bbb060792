namespace ValraVan.Plugin.Abstractions.UI;

/// <summary>
/// Marks surfaces where a page can appear (bit flags, combine freely).
/// </summary>
[Flags]
public enum ShowIn
{
    /// <summary>
    /// None sets no bit; the others are single bits that can be combined.
    /// </summary>
    None = 0,
    AppsMenu = 1 << 0,
    WorkspaceSidebar = 1 << 1,
    AppsBrowseGrid = 1 << 2,
    Hidden = 1 << 3,
}
