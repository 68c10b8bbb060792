/*
 * Serves plugin UI pages to the server-side interface. A page request first resolves the plugin's
 * manifest and checks the page's declared scopes against the current user's claims. It then finds
 * the matching page that the live plugin instance provides, resolves its visibility, and maps the
 * plugin-side page model into UI-layer models. Pages placed in "connections" are also listed as
 * panels, filtered by the user's roles and sorted by title. Manifests come from the loader and
 * plugin instances from the registry, while user data comes from both the identity context and the
 * authentication state provider.
 */
using ValraVan.Plugin.Abstractions;
using ValraVan.Plugin.Abstractions.Manifest;
using ValraVan.Plugin.Abstractions.UI;
using ValraVan.Plugin.Host;
using ValraVan.Plugin.Host.UI;
using ValraVan.UI.Abstractions;
using ValraVan.UI.Abstractions.Models;
using ValraVan.UI.Abstractions.Services;
using Microsoft.AspNetCore.Components.Authorization;

namespace ValraVan.Api.Services;

public sealed class ServerPluginPageService : IUiPluginPageService
{
    /// <summary>
    /// The registry supplies plugin instances by key or name, and the loader supplies their
    /// manifests; both are consulted because a plugin may be known under either its key or its
    /// name.
    /// </summary>
    private readonly IPluginRegistry _pluginRegistry;
    private readonly IPluginLoader _pluginLoader;
    private readonly IIdentityContext _identity;
    private readonly AuthenticationStateProvider _authStateProvider;
    /// <summary>
    /// Decides whether a resolved page is shown, and with what reason or action, based on the scope
    /// context built in BuildScopeContext.
    /// </summary>
    private readonly PluginPageVisibilityResolver _visibilityResolver;
    private readonly IServiceProvider _serviceProvider;
    private readonly ILogger<ServerPluginPageService> _logger;

    public ServerPluginPageService(
        IPluginRegistry pluginRegistry,
        IPluginLoader pluginLoader,
        IIdentityContext identity,
        AuthenticationStateProvider authStateProvider,
        PluginPageVisibilityResolver visibilityResolver,
        IServiceProvider serviceProvider,
        ILogger<ServerPluginPageService>? logger = null)
    {
        _pluginRegistry = pluginRegistry;
        _pluginLoader = pluginLoader;
        _identity = identity;
        _authStateProvider = authStateProvider;
        _visibilityResolver = visibilityResolver;
        _serviceProvider = serviceProvider;
        // The logger is optional and may still hold null despite the suppression, so every use of
        // it goes through a null-conditional call.
        _logger = logger!;
    }

    public async Task<(UiPluginPageData? Data, string? Error)> LoadPageAsync(
        string pluginKey, string pageKey, CancellationToken ct)
    {
        // The first lookup treats the argument as a manifest identifier; the registry fallback
        // below covers callers that pass a plugin key.
        PluginManifest? manifest = _pluginLoader.GetManifest(pluginKey);

        // Fallback: try to find by manifest metadata inside the registry (resolves Key → Name)
        if (manifest is null)
        {
            var registered = _pluginRegistry.GetPlugin(pluginKey);
            if (registered is not null)
            {
                manifest = _pluginLoader.GetManifest(registered.Name);
            }
        }

        if (manifest is null)
        {
            return (null, $"Plugin '{pluginKey}' not found or has no manifest.");
        }

        // Page keys match without regard to case, so a request for "settings" finds a manifest
        // entry "Settings". A manifest with no Pages list gives null and falls into the not-found
        // error.
        var pageEntry = manifest.Pages?.FirstOrDefault(p =>
            string.Equals(p.Key, pageKey, StringComparison.OrdinalIgnoreCase));

        if (pageEntry is null)
        {
            return (null, $"Page '{pageKey}' not found for plugin '{pluginKey}'.");
        }

        // A null or empty scope list leaves the page open to every user. Otherwise any single
        // matching scope is enough: with Scopes ["admin","billing"] and user claims {"billing"},
        // access is granted.
        if (pageEntry.Scopes is { Count: > 0 })
        {
            var userClaims = await GetUserClaimsAsync();
            bool scopeMatched = pageEntry.Scopes.Any(s => userClaims.Contains(s));
            if (!scopeMatched)
            {
                return (null, "You do not have the required scope to view this page.");
            }
        }

        // The instance is looked up by EffectiveKey, then by Name. It must implement
        // IPluginPageProvider, because the manifest only declares pages and the runtime definition
        // comes from the plugin itself.
        var plugin = _pluginRegistry.GetPlugin(manifest.EffectiveKey) ?? _pluginRegistry.GetPlugin(manifest.Name);
        var provider = plugin as IPluginPageProvider;

        if (provider is null)
        {
            return (null, $"Plugin '{pluginKey}' does not provide UI pages.");
        }

        var pages = provider.GetPages();
        // A page must exist both in the manifest and at runtime. Having a manifest entry alone
        // gives the distinct error below, which separates a stale manifest from a wrong page key.
        var pageDefinition = pages.FirstOrDefault(p => string.Equals(p.Key, pageKey, StringComparison.OrdinalIgnoreCase));

        if (pageDefinition is null)
        {
            return (null, $"Page '{pageKey}' is declared in the manifest but not provided at runtime.");
        }

        // BuildScopeContext never throws for identity failures, apart from cancellation, so
        // visibility is always resolved with at least an anonymous context.
        var scopeContext = BuildScopeContext();
        var pageContext = new PluginPageContext(scopeContext, _serviceProvider);
        var visibility = await _visibilityResolver.ResolveAsync(pageDefinition, pageContext);

        var uiDefinition = MapPageDefinition(pageDefinition);
        var uiVisibility = MapVisibility(visibility);

        var data = new UiPluginPageData
        {
            Title = pageDefinition.Title,
            PluginName = manifest.EffectiveKey,
            PageDefinition = uiDefinition,
            Visibility = uiVisibility,
        };

        return (data, null);
    }

    /// <summary>
    /// The work is synchronous and the list is wrapped in a completed task.
    /// </summary>
    public Task<IReadOnlyList<UiConnectionPanel>> ListConnectionPanelsAsync(CancellationToken ct = default)
    {
        var panels = new List<UiConnectionPanel>();

        foreach (var manifest in _pluginRegistry.GetPlugins())
        {
            var m = _pluginLoader.GetManifest(manifest.Name);
            var pages = m?.Pages;
            // Plugins whose manifest is missing or has no pages are skipped, so the null-forgiving
            // access in the inner loop is only reached with a non-empty list.
            if (pages is null || pages.Count == 0) continue;

            foreach (var page in m!.Pages!)
            {
                if (!string.Equals(page.Placement, "connections", StringComparison.OrdinalIgnoreCase))
                    continue;

                // Here scopes are tested only as identity roles, through IsInRole, unlike
                // LoadPageAsync, which also accepts claim roles and tokens from the scope claim.
                if (page.Scopes is { Count: > 0 })
                {
                    var matches = page.Scopes.Any(s => _identity.IsInRole(s));
                    if (!matches) continue;
                }

                panels.Add(new UiConnectionPanel(
                    m.EffectiveKey,
                    page.Key,
                    page.Title,
                    page.Icon));
            }
        }

        // Panels from all plugins are merged and ordered by title without regard to case, so
        // "alerts" sorts before "Billing".
        return Task.FromResult<IReadOnlyList<UiConnectionPanel>>(
            panels.OrderBy(p => p.Title, StringComparer.OrdinalIgnoreCase).ToList());
    }

    private static UiPluginPageDefinition MapPageDefinition(PluginPageDefinition domain)
    {
        return new UiPluginPageDefinition
        {
            Key = domain.Key,
            Title = domain.Title,
            Icon = domain.Icon,
            Scopes = domain.Scopes,
            Components = domain.Components.Select(MapComponent).ToList(),
        };
    }

    /// <summary>
    /// Dispatches on the component's runtime type. Each branch copies the shared base properties
    /// (Key, DataSource, DataSourceParam, RefreshTargets) and maps Children through this same
    /// method, so nested component trees of any depth are converted.
    /// </summary>
    private static UiPageComponent MapComponent(PageComponent domain)
    {
        switch (domain)
        {
            case StatsBarComponent s:
                return new UiStatsBarComponent
                {
                    Key = s.Key,
                    Children = s.Children.Select(MapComponent).ToList(),
                    DataSource = s.DataSource,
                    DataSourceParam = s.DataSourceParam,
                    RefreshTargets = s.RefreshTargets,
                    Fields = s.Fields.Select(f => new UiStatsField
                    {
                        Field = f.Field,
                        Value = f.Value,
                        Color = f.Color,
                        Label = f.Label,
                    }).ToList(),
                };

            case GridComponent g:
                return new UiGridComponent
                {
                    Key = g.Key,
                    Children = g.Children.Select(MapComponent).ToList(),
                    DataSource = g.DataSource,
                    DataSourceParam = g.DataSourceParam,
                    RefreshTargets = g.RefreshTargets,
                    Columns = g.Columns.Select(c => new UiGridColumn
                    {
                        Field = c.Field,
                        Title = c.Title,
                        Display = c.Display,
                    }).ToList(),
                    Actions = g.Actions?.Select(MapAction).ToList(),
                };

            case DetailComponent d:
                return new UiDetailComponent
                {
                    Key = d.Key,
                    Children = d.Children.Select(MapComponent).ToList(),
                    DataSource = d.DataSource,
                    DataSourceParam = d.DataSourceParam,
                    RefreshTargets = d.RefreshTargets,
                    Sections = d.Sections.Select(s => new UiDetailSection
                    {
                        Title = s.Title,
                        Display = s.Display,
                        Fields = s.Fields,
                        Field = s.Field,
                    }).ToList(),
                    Actions = d.Actions?.Select(MapAction).ToList(),
                };

            case DialogComponent dlg:
                return new UiDialogComponent
                {
                    Key = dlg.Key,
                    Children = dlg.Children.Select(MapComponent).ToList(),
                    DataSource = dlg.DataSource,
                    DataSourceParam = dlg.DataSourceParam,
                    RefreshTargets = dlg.RefreshTargets,
                    Title = dlg.Title,
                    Steps = dlg.Steps.Select(s => new UiDialogStep
                    {
                        Fields = s.Fields.Select(f => new UiFormField
                        {
                            Key = f.Key,
                            Label = f.Label,
                            Type = f.Type,
                            Required = f.Required,
                            Options = f.Options,
                            OptionsSource = f.OptionsSource,
                        }).ToList(),
                        Operation = s.Operation,
                        SubmitLabel = s.SubmitLabel,
                        Condition = s.Condition,
                        Message = s.Message,
                        CarryForward = s.CarryForward,
                    }).ToList(),
                };

            case PanelComponent p:
                return new UiPanelComponent
                {
                    Key = p.Key,
                    Children = p.Children.Select(MapComponent).ToList(),
                    DataSource = p.DataSource,
                    DataSourceParam = p.DataSourceParam,
                    RefreshTargets = p.RefreshTargets,
                    Title = p.Title,
                };

            case OAuthConnectComponent oc:
                return new UiOAuthConnectComponent
                {
                    Key = oc.Key,
                    Children = oc.Children.Select(MapComponent).ToList(),
                    DataSource = oc.DataSource,
                    DataSourceParam = oc.DataSourceParam,
                    RefreshTargets = oc.RefreshTargets,
                    PluginName = oc.PluginName,
                    Providers = oc.Providers,
                    ProviderScopes = oc.ProviderScopes,
                };

            case DeepLinkConnectComponent dl:
                return new UiDeepLinkConnectComponent
                {
                    Key = dl.Key,
                    Children = dl.Children.Select(MapComponent).ToList(),
                    DataSource = dl.DataSource,
                    DataSourceParam = dl.DataSourceParam,
                    RefreshTargets = dl.RefreshTargets,
                    PluginName = dl.PluginName,
                    ChannelLabel = dl.ChannelLabel,
                    StatusOperation = dl.StatusOperation,
                    BindOperation = dl.BindOperation,
                    UnbindOperation = dl.UnbindOperation,
                };

            // Component types with no dedicated UI model become a panel titled with their Key, or
            // "Unknown" when Key is null. Their children are kept, so nested known components
            // still render.
            default:
                return new UiPanelComponent
                {
                    Key = domain.Key,
                    Title = domain.Key ?? "Unknown",
                    Children = domain.Children.Select(MapComponent).ToList(),
                    DataSource = domain.DataSource,
                    DataSourceParam = domain.DataSourceParam,
                    RefreshTargets = domain.RefreshTargets,
                };
        }
    }

    private static UiActionDefinition MapAction(ActionDefinition a)
    {
        return new UiActionDefinition
        {
            Label = a.Label,
            Icon = a.Icon,
            Operation = a.Operation,
            Param = a.Param,
            ParamKey = a.ParamKey,
            Dialog = a.Dialog,
            Confirm = a.Confirm,
            Scopes = a.Scopes,
            Color = a.Color,
            ShowWhen = a.ShowWhen,
        };
    }

    private static UiPageVisibility MapVisibility(PageVisibility v)
    {
        // The state is converted by a numeric cast, so UiPageState and the domain state enum must
        // keep the same underlying values for each member.
        return new UiPageVisibility((UiPageState)v.State, v.Reason, v.ActionLabel, v.ActionRoute);
    }

    private ScopeContext BuildScopeContext()
    {
        try
        {
            // A full context needs both authentication and a tenant. An authenticated user without
            // a TenantId gets the anonymous context, for example ("anonymous", "unknown").
            if (_identity.IsAuthenticated && _identity.TenantId != null)
            {
                return ScopeContext.FromAuthenticated(
                    _identity.UserId ?? "anonymous",
                    _identity.TenantId,
                    email: _identity.Email);
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger?.LogWarning(ex, "Failed to build ScopeContext for visibility check; falling back to anonymous scope");
        }

        return ScopeContext.FromAuthenticated("anonymous", "unknown");
    }

    private async Task<HashSet<string>> GetUserClaimsAsync()
    {
        // The set ignores case, so "Admin" from a role claim and "admin" required by a page scope
        // match.
        var claims = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        try
        {
            var authState = await _authStateProvider.GetAuthenticationStateAsync();
            var principal = authState.User;

            // An unauthenticated principal yields an empty set, which makes every page with
            // declared scopes deny access.
            if (principal?.Identity?.IsAuthenticated != true)
                return claims;
            // Roles are read under both the long role claim type and the short "role" type,
            // because tokens may use either form.
            foreach (var claim in principal.FindAll("http://schemas.microsoft.com/ws/2008/06/identity/claims/role"))
                claims.Add(claim.Value);

            foreach (var claim in principal.FindAll("role"))
                claims.Add(claim.Value);

            foreach (var claim in principal.FindAll("scope"))
            {
                // A scope claim holds space-separated values: "read write" adds "read" and
                // "write", and repeated spaces are dropped.
                foreach (var scope in claim.Value.Split(' ', StringSplitOptions.RemoveEmptyEntries))
                    claims.Add(scope);
            }

            // Either admin role in the identity context adds a plain "admin" claim, so a page
            // scoped to "admin" also admits users holding the second role name.
            if (_identity.IsInRole("admin") || _identity.IsInRole("ValraVan-admin"))
                claims.Add("admin");
        }
        catch
        {
        }

        return claims;
    }
}
