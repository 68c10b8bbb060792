using System.Collections.Generic;

namespace ValraVan.UI.Abstractions.Models;

/// <summary>
/// Renders a compact OAuth connection card for one plugin on a user. We
/// can't enumerate connected accounts (kernel never caches tokens), so
/// the card is a generic "Connect {provider}" button plus the list of
/// providers / scopes available — the user clicks per-provider, an
/// existing plugin page drives the actual SDK call.
///
/// Minimal viable: no per-account token table; nice-to-have display of
/// scopes per provider; everything else (revoke, logout) belongs on
/// the plugin page that owns the connection.
/// </summary>
public record UiOAuthConnectComponent : UiPageComponent
{
    /// <summary>
    /// Provider names in Providers are the keys looked up in ProviderScopes.
    /// </summary>
    public required string PluginName { get; init; }
    /// <summary>
    /// ProviderScopes is neither required nor initialised, so it stays null unless the caller sets
    /// it; renderers must handle both null and empty.
    /// </summary>
    public required List<string> Providers { get; init; }
    /// <summary>Provider name → scopes declared in the manifest. May be empty.</summary>
    public Dictionary<string, List<string>> ProviderScopes { get; init; }
}
