/*
 * Loads the plugin page named by the PluginKey and PageKey route parameters for a signed-in user
 * and keeps what the markup shows: title, plugin name, page definition and visibility, or an error
 * message. OnParametersSetAsync reloads only when that key pair changes. It first builds a
 * UiScopeContext from Identity and, when that yields nothing or an "anonymous" user, from the
 * authentication state's claims. A page registered as a connection panel redirects to
 * /me/connections instead of loading. Every exit from the try block, early returns included,
 * clears _loading through the finally block.
 */
using System.Linq;
using System.Threading.Tasks;
using ValraVan.UI.Abstractions.Models;
using ValraVan.UI.Abstractions.Services;
using M = ValraVan.UI.Abstractions.Models;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using System.Security.Claims;

namespace ValraVan.UI.Components.PluginPages;

[Authorize]
public partial class PluginPageHost : ComponentBase
{
    [Parameter] public string PluginKey { get; set; } = "";
    [Parameter] public string PageKey { get; set; } = "";

    private bool _loading = true;
    private string? _error;
    private string? _pageTitle;
    private string? _pluginName;
    private UiScopeContext? _scope;
    private UiPluginPageDefinition? _pageDefinition;
    private UiPageVisibility? _visibility;
    private string? _lastRoute;

    protected override async Task OnParametersSetAsync()
    {
        var currentRoute = $"{PluginKey}/{PageKey}";
        // Blazor calls this on every parent render, so comparing the joined keys (for example
        // "crm/contacts" both times) skips a reload when nothing changed.
        if (currentRoute == _lastRoute)
        {
            return;
        }

        // The route is recorded before loading, so a load that ends in an error is not retried
        // while the keys stay the same.
        _lastRoute = currentRoute;
        _loading = true;
        _error = null;
        _pageDefinition = null;
        _visibility = null;

        try
        {
            _scope = GetScopeFromIdentity();
            // "anonymous" is the UserId GetScopeFromIdentity falls back to when Identity has
            // neither UserId nor DisplayName, so such a scope is treated as unresolved.
            if (_scope == null || _scope.UserId == "anonymous")
            {
                // Fallback to AuthenticationStateProvider
                try
                {
                    var authState = await AuthStateProvider.GetAuthenticationStateAsync();
                    var user = authState.User;
                    if (user?.Identity?.IsAuthenticated == true)
                    {
                        var tenantId = user.FindFirst("tenant_id")?.Value;
                        // This return still runs the outer finally, so _loading becomes false and
                        // the error is shown.
                        if (tenantId == null)
                        {
                            _error = "Missing tenant_id claim. Contact your administrator.";
                            return;
                        }

                        // UserId prefers the "sub" claim and then the identity name, and Email
                        // prefers "email" and then the standard ClaimTypes.Email claim.
                        _scope = new UiScopeContext
                        {
                            UserId = user.FindFirst("sub")?.Value ?? user.Identity?.Name ?? "anonymous",
                            TenantId = tenantId,
                            Email = user.FindFirst("email")?.Value ?? user.FindFirst(ClaimTypes.Email)?.Value,
                        };
                    }
                }
                catch
                {
                }
            }

            // A null scope here means neither Identity nor the claims fallback produced one.
            if (_scope == null)
            {
                _error = "Authentication required.";
                return;
            }

            var panels = await PluginPageService.ListConnectionPanelsAsync();
            // Keys match case-insensitively, so "CRM"/"Contacts" matches a panel registered as
            // "crm"/"contacts". replace: true keeps this route out of browser history.
            if (panels.Any(cp => string.Equals(cp.PluginKey, PluginKey, System.StringComparison.OrdinalIgnoreCase)
                            && string.Equals(cp.PageKey, PageKey, System.StringComparison.OrdinalIgnoreCase)))
            {
                Nav.NavigateTo("/me/connections", forceLoad: false, replace: true);
                return;
            }

            // A returned error message takes precedence over any page data.
            var (pageData, loadError) = await PluginPageService.LoadPageAsync(PluginKey, PageKey);
            if (loadError != null)
            {
                _error = loadError;
                return;
            }

            if (pageData == null)
            {
                _error = "Failed to load plugin page.";
                return;
            }

            _pageDefinition = pageData.PageDefinition;
            _pluginName = pageData.PluginName;
            _pageTitle = pageData.Title;
            _visibility = pageData.Visibility;
        }
        catch (System.Exception ex)
        {
            _error = $"Failed to load plugin page: {ex.Message}";
        }
        finally
        {
            _loading = false;
        }
    }

    /// <summary>
    /// Returns null when the user is not authenticated, has no tenant, or Identity throws, which
    /// sends the caller to the claims fallback.
    /// </summary>
    private UiScopeContext? GetScopeFromIdentity()
    {
        try
        {
            if (!Identity.IsAuthenticated) return null;
            var tenantId = Identity.TenantId;
            if (tenantId == null) return null;
            return new UiScopeContext
            {
                UserId = Identity.UserId ?? Identity.DisplayName ?? "anonymous",
                TenantId = tenantId,
                Email = Identity.Email,
            };
        }
        catch
        {
            return null;
        }
    }
}
