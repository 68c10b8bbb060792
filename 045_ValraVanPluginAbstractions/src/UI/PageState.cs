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
}
