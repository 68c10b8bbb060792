/*
 * Builds the page that embeds each installed plugin's connection panel for the signed-in user and
 * tenant. Initialization first resolves a scope, and without one it sets an error and loads
 * nothing. It then lists the panels and loads each one's page definition, storing the definition
 * or an error under a plugin/page key so rendering reads from the dictionary. Any exception
 * becomes one page-level error.
 */
using ValraVan.UI.Abstractions;
using ValraVan.UI.Abstractions.Models;
using ValraVan.UI.Abstractions.Services;
using ValraVan.UI.Components.PluginPages;
using ValraVan.UI.Kit;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Web;

namespace ValraVan.UI.Components.Pages;

/// <summary>
/// "Your connections": every installed plugin's connection panel is embedded here, scoped to the
/// caller's own user+tenant.
/// </summary>
[Authorize]
public partial class MyConnections : ComponentBase
{
    [Inject] private AuthenticationStateProvider AuthStateProvider { get; set; } = null!;
    [Inject] private IIdentityContext Identity { get; set; } = null!;
    [Inject] private IUiPluginPageService PluginPageService { get; set; } = null!;

    private bool _loading = true;
    private string? _error;
    private IReadOnlyList<UiConnectionPanel> _panels = Array.Empty<UiConnectionPanel>();
    /// <summary>
    /// Holds one entry per panel, keyed by PanelKey with case-sensitive ordinal matching. For
    /// example, plugin "a" with page "b" gives "a/b", and a repeated key replaces the earlier
    /// entry.
    /// </summary>
    private readonly Dictionary<string, PanelBody> _panelBodies = new(StringComparer.Ordinal);
    private UiScopeContext? _scope;

    protected override async Task OnInitializedAsync()
    {
        try
        {
            _scope = await ResolveScopeAsync();
            // A null scope means neither path in ResolveScopeAsync found an authenticated user
            // with a tenant.
            if (_scope is null)
            {
                _error = "Authentication required.";
                return;
            }

            _panels = await PluginPageService.ListConnectionPanelsAsync();
            foreach (var panel in _panels)
            {
                // Panels load one after another. A failure reported through err affects only that
                // panel.
                var (data, err) = await PluginPageService.LoadPageAsync(panel.PluginKey, panel.PageKey);
                // Success needs both a null err and non-null data. Otherwise the plugin key stands
                // in for the name, and a generic message is used when err is null.
                _panelBodies[PanelKey(panel)] = err is null && data is not null
                    ? new PanelBody(data.PageDefinition, data.PluginName, null)
                    : new PanelBody(null, panel.PluginKey, err ?? "Failed to load this panel.");
            }
        }
        catch (Exception ex)
        {
            // An exception from the listing or from any load stops the loop, so later panels get
            // no body.
            _error = "Failed to load connections: " + ex.Message;
        }
        finally
        {
            // Also runs on the early return for a missing scope, so the loading flag is always
            // cleared.
            _loading = false;
        }
    }

    /// <summary>Unique key for a panel across plugins.</summary>
    private static string PanelKey(UiConnectionPanel p) => $"{p.PluginKey}/{p.PageKey}";

    /// <summary>Cached per-panel plugin page data (or load error) so the renderer doesn't reload.</summary>
    private sealed record PanelBody(UiPluginPageDefinition? Definition, string PluginName, string? Error);

    /// <summary>
    /// Tries the injected identity context first and falls back to the authentication state's
    /// claims. An exception on the first path is ignored so the fallback still runs, and one on the
    /// second returns null.
    /// </summary>
    private async Task<UiScopeContext?> ResolveScopeAsync()
    {
        try
        {
            if (Identity.IsAuthenticated && Identity.TenantId is not null)
            {
                return new UiScopeContext
                {
                    UserId = Identity.UserId ?? Identity.DisplayName ?? "anonymous",
                    TenantId = Identity.TenantId,
                    Email = Identity.Email,
                };
            }
        }
        catch { }

        try
        {
            var authState = await AuthStateProvider.GetAuthenticationStateAsync();
            var user = authState.User;
            if (user?.Identity?.IsAuthenticated != true) return null;

            var tenantId = user.FindFirst("tenant_id")?.Value;
            // A tenant claim is required. User id falls back from sub to the identity name to
            // "anonymous".
            if (tenantId is null) return null;

            return new UiScopeContext
            {
                UserId = user.FindFirst("sub")?.Value ?? user.Identity?.Name ?? "anonymous",
                TenantId = tenantId,
                Email = user.FindFirst("email")?.Value ?? user.FindFirst("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/emailaddress")?.Value,
            };
        }
        catch { return null; }
    }
}
