namespace ValraVan.Plugin.Abstractions.UI;

public enum PageState
{
    /// <summary>
    /// State a page is in when it is shown.
    /// </summary>
    Ready,
    NeedsConfiguration,
    NeedsConsent,
    RoleBlocked,
    Unhealthy,

    /// <summary>Same value as <see cref="Ready"/>.</summary>
    Visible = Ready,
}
