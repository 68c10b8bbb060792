/*
 * Builds the rows for a plugin settings list. GetAllAsync loads every plugin with its admin state,
 * resolves the caller's user and tenant scope once from the current HTTP request, and computes a
 * readiness status and issue list for each plugin. Readiness is built from the enabled and health
 * flags, the loader's manifest, bound config values and stored credentials. Config lookups try the
 * plugin configuration service first and fall back to application configuration. Enable and
 * disable pass straight through to the admin service.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ValraVan.Application.Abstractions.Actions;
using ValraVan.Application.Plugins.Services;
using ValraVan.Plugin.Abstractions;
using ValraVan.Plugin.Abstractions.Manifest;
using ValraVan.Plugin.Host;
using ValraVan.UI.Abstractions.Models;
using ValraVan.UI.Abstractions.Services;
using Microsoft.AspNetCore.Http;

namespace ValraVan.Api.Services;

/// <summary>
/// Server-side <see cref="IUiPluginListService"/> implementation. Wraps the Application-layer
/// <see cref="IPluginAdminService"/> + <see cref="IActionCatalog"/> + <see cref="IPluginLoader"/>
/// and projects into UI-friendly view models for the shared /settings?tab=team-plugins page.
///
/// Categories are derived per-plugin from the <see cref="IActionCatalog"/>, so the plugin's actions
/// drive which point-type tabs its row appears under.
///
/// Readiness: we surface a unified green/yellow/red status by combining
/// enabled/healthy state, manifest-declared config + credential slots, and bound config. The
/// detail of what's missing rolls up into a small <see cref="UiPluginReadiness.Issues"/> list so
/// the page can show a tooltip strip without re-loading the manifest.
/// </summary>
public sealed class ServerPluginListService : IUiPluginListService
{
    private readonly IPluginAdminService _admin;
    private readonly IActionCatalog _catalog;
    private readonly IPluginLoader _loader;
    /// <summary>
    /// Optional: when it isn't registered, the credential check in ComputeReadinessAsync is skipped
    /// entirely.
    /// </summary>
    private readonly IUserCredentialResolver? _credentialResolver;
    /// <summary>
    /// Optional: when it isn't registered, IsConfigBoundAsync reads only from application
    /// configuration.
    /// </summary>
    private readonly IPluginConfigurationService? _configService;
    private readonly ValraVan.Identity.Abstractions.IIdentityProvider _identityProvider;
    private readonly IHttpContextAccessor _httpContextAccessor;
    private readonly Microsoft.Extensions.Configuration.IConfiguration _configuration;

    public ServerPluginListService(
        IPluginAdminService admin,
        IActionCatalog catalog,
        IPluginLoader loader,
        ValraVan.Identity.Abstractions.IIdentityProvider identityProvider,
        IHttpContextAccessor httpContextAccessor,
        Microsoft.Extensions.Configuration.IConfiguration configuration,
        IUserCredentialResolver? credentialResolver = null,
        IPluginConfigurationService? configService = null)
    {
        _admin = admin;
        _catalog = catalog;
        _loader = loader;
        _identityProvider = identityProvider;
        _httpContextAccessor = httpContextAccessor;
        _configuration = configuration;
        _credentialResolver = credentialResolver;
        _configService = configService;
    }

    public async Task<IReadOnlyList<UiPluginListItem>> GetAllAsync(CancellationToken ct)
    {
        var plugins = await _admin.GetAllPluginsWithStateAsync(ct);
        // The scope is resolved once for the whole listing. A null scope (anonymous caller or
        // unresolvable ids) turns off the per-user credential check for every plugin, though
        // config lookups still run.
        var scope = TryResolveScope();
        var items = new List<UiPluginListItem>(plugins.Count);
        foreach (var p in plugins)
        {
            // Readiness is awaited one plugin at a time, so config and credential lookups run
            // sequentially across the list.
            var readiness = await ComputeReadinessAsync(p, scope, ct);
            items.Add(new UiPluginListItem(
                // Registry key (distinct manifest "key", falling back to the name). A decorator's dotted
                // process-unique name can't round-trip through the {key} route — key is the URL segment.
                Key: SafeGetManifest(p.Name)?.EffectiveKey ?? p.Name,
                Name: p.Name,
                Version: p.Version,
                Type: p.Type,
                IsEnabled: p.IsEnabled,
                IsHealthy: p.IsHealthy,
                OperationCategories: CatalogPluginOps.CategoriesFor(_catalog, p.Name),
                Readiness: readiness));
        }
        return items;
    }

    /// <summary>
    /// Roll up per-plugin readiness for the green/yellow/red dot on the page.
    /// </summary>
    private async Task<UiPluginReadiness> ComputeReadinessAsync(
        PluginAdminInfo plugin,
        Plugin.Abstractions.ScopeContext? scope,
        CancellationToken ct)
    {
        var issues = new List<string>();
        // Status only ever worsens, from Ready to Degraded to Unavailable. Each "if status ==
        // Ready" guard stops a degrade from overwriting Unavailable. For example, an unhealthy
        // plugin with an unset optional config stays Unavailable.
        var status = UiPluginReadinessStatus.Ready;

        // A disabled plugin short-circuits with the shared single-issue array, so health, config
        // and credentials aren't examined.
        if (!plugin.IsEnabled)
            return new UiPluginReadiness(UiPluginReadinessStatus.Unavailable, DisabledPluginIssues);

        // Only an explicit false counts as a failed health check; the method keeps going so that
        // later issues are still listed.
        if (plugin.IsHealthy == false)
        {
            issues.Add("health check failed — see plugin logs");
            status = UiPluginReadinessStatus.Unavailable;
        }

        var manifest = SafeGetManifest(plugin.Name);
        // Also reached when the loader throws, because SafeGetManifest turns that into null. The
        // early return skips the config and credential checks.
        if (manifest is null)
        {
            issues.Add("plugin has no manifest — running with synthetic defaults; some features unavailable");
            if (status == UiPluginReadinessStatus.Ready) status = UiPluginReadinessStatus.Degraded;
            return new UiPluginReadiness(status, issues);
        }

        // Each declared entry is checked. An unbound required entry makes the plugin Unavailable;
        // an unbound optional one makes it Degraded at most.
        if (manifest.RequiredConfig is { Count: > 0 })
        {
            foreach (var entry in manifest.RequiredConfig)
            {
                var bound = await IsConfigBoundAsync(plugin.Name, entry.Key, scope, ct);
                if (!bound)
                {
                    if (entry.Required)
                    {
                        issues.Add($"required config '{entry.Key}' not bound");
                        status = UiPluginReadinessStatus.Unavailable;
                    }
                    else
                    {
                        issues.Add($"optional config '{entry.Key}' unset");
                        if (status == UiPluginReadinessStatus.Ready)
                            status = UiPluginReadinessStatus.Degraded;
                    }
                }
            }
        }

        // All three are needed: declared credential fields, a resolved caller scope and a
        // registered resolver.
        if (manifest.CredentialFields is { Count: > 0 } && scope is not null && _credentialResolver is not null)
        {
            try
            {
                var hasAny = await _credentialResolver.ExistsAsync(scope, plugin.Name, ct);
                // The required flag only matters when nothing is stored. If even one field is
                // required, having no credentials at all makes the plugin Unavailable.
                var anyRequired = manifest.CredentialFields.Any(f => f.Required);
                if (!hasAny)
                {
                    if (anyRequired)
                    {
                        issues.Add("no credentials configured for current user — set them on the plugin detail page");
                        status = UiPluginReadinessStatus.Unavailable;
                    }
                    else
                    {
                        issues.Add("optional credentials not configured for current user");
                        if (status == UiPluginReadinessStatus.Ready) status = UiPluginReadinessStatus.Degraded;
                    }
                }
            }
            catch (Exception)
            {
                // Any resolver exception degrades the row instead of failing the whole list.
                issues.Add("could not check credentials (Vault unreachable?)");
                if (status == UiPluginReadinessStatus.Ready) status = UiPluginReadinessStatus.Degraded;
            }
        }

        return new UiPluginReadiness(status, issues);
    }

    /// <summary>
    /// Any loader exception maps to null, so both the Key column and readiness treat the plugin as
    /// having no manifest.
    /// </summary>
    private PluginManifest? SafeGetManifest(string name)
    {
        try { return _loader.GetManifest(name); }
        catch { return null; }
    }

    /// <summary>
    /// A value counts as bound only if it is non-whitespace.
    /// </summary>
    private async Task<bool> IsConfigBoundAsync(string pluginName, string configKey, Plugin.Abstractions.ScopeContext? scope, CancellationToken ct)
    {
        if (_configService is not null)
        {
            try
            {
                // A blank value or a service exception falls through to the configuration lookup
                // below.
                var value = await _configService.GetAsync(pluginName, configKey, scope);
                if (!string.IsNullOrWhiteSpace(value)) return true;
            }
            catch { /* fall through */ }
        }
        // The fallback looks up the bare config key, not a plugin-qualified one, so any plugin
        // declaring the same key matches the same setting.
        return !string.IsNullOrWhiteSpace(_configuration[configKey]);
    }

    private Plugin.Abstractions.ScopeContext? TryResolveScope()
    {
        var httpCtx = _httpContextAccessor.HttpContext;
        var principal = httpCtx?.User;
        // Unauthenticated or missing HTTP context gives no scope.
        if (principal?.Identity?.IsAuthenticated != true) return null;

        try
        {
            var userId = _identityProvider.GetUserId(principal);
            var tenantId = _identityProvider.GetTenantId(principal);
            // Both ids must be non-empty; otherwise the scope is treated as unknown.
            if (string.IsNullOrEmpty(userId) || string.IsNullOrEmpty(tenantId)) return null;

            // Email comes from the short "email" claim, then the SOAP emailaddress claim type, and
            // otherwise falls back to an empty string.
            return new Plugin.Abstractions.ScopeContext
            {
                UserId = userId,
                TenantId = tenantId,
                Email = principal.FindFirst("email")?.Value
                     ?? principal.FindFirst("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/emailaddress")?.Value
                     ?? string.Empty,
            };
        }
        catch { return null; }
    }

    /// <summary>
    /// One array is shared by every disabled row, which is why the readiness built for them isn't a
    /// fresh list.
    /// </summary>
    private static readonly string[] DisabledPluginIssues = ["plugin disabled — enable it on this row to make it callable"];

    /// <summary>
    /// Returns the admin service's boolean unchanged; this class adds no checks.
    /// </summary>
    public Task<bool> EnablePluginAsync(string pluginName, CancellationToken ct)
        => _admin.EnablePluginAsync(pluginName, ct);

    public Task<bool> DisablePluginAsync(string pluginName, CancellationToken ct)
        => _admin.DisablePluginAsync(pluginName, ct);
}
