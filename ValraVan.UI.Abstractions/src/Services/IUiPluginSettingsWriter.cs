using ValraVan.UI.Abstractions.Models;

namespace ValraVan.UI.Abstractions.Services;

// UI-layer contract (implemented under src/UI only): persists admin-supplied plugin settings into
// the tenant config store and connector credentials into the tenant credential vault. A plugin's
// connection schema names a keys-backed config field the operator can edit (config_edit) and
// credential fields the operator can enter (oauth / oauth_secret). Saves go straight to the
// tenant store.
public interface IUiPluginSettingsWriter
{
    /// <summary>
    /// Each save returns a string message for the screen; configuration goes to the tenant config
    /// store, credentials to the tenant credential vault, with no staging step.
    /// </summary>
    Task<string> SaveConfigAsync(UiSaveConfigRequest request, CancellationToken ct = default);
    Task<string> SaveCredentialsAsync(UiSaveCredentialsRequest request, CancellationToken ct = default);
    Task<string> SetOperationConsentAsync(UiSetOperationConsentRequest request, CancellationToken ct = default);
}
