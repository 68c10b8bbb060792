/*
 * Consent levels numbered explicitly, from Allow at zero to Block at three.
 */
namespace ValraVan.UI.Abstractions.Models;

public enum UiConsentLevel
{
    Allow = 0,
    AllowOtp = 1,
    Ask = 2,
    Block = 3
}
