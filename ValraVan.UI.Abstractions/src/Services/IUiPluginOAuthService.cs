using ValraVan.UI.Abstractions.Models;

namespace ValraVan.UI.Abstractions.Services;

/// <summary>Starts a plugin-owned OAuth authorization request for the current UI context.</summary>
public interface IUiPluginOAuthService
{
    /// <summary>
    /// The scope context selects whose authorization is started; passing null scopes leaves the
    /// requested scope set to the implementation.
    /// </summary>
    Task<UiOAuthAuthorizationResult> StartAuthorizationAsync(
        string provider,
        string pluginName,
        UiScopeContext scope,
        IReadOnlyList<string>? scopes = null,
        CancellationToken ct = default);
}
