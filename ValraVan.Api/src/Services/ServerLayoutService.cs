using ValraVan.Application.Abstractions.Inbox;
using ValraVan.Plugin.Abstractions;
using ValraVan.Plugin.Host;
using ValraVan.UI.Abstractions;
using ValraVan.UI.Abstractions.Models;
using ValraVan.UI.Abstractions.Services;

namespace ValraVan.Api.Services;

/// <summary>
/// Server-side <see cref="IUiLayoutService"/>: the viewer's inbox badge counts and the registered
/// plugins that declare pages, with one navigation entry per page (connection panels excluded).
/// </summary>
public sealed class ServerLayoutService : IUiLayoutService
{
    /// <summary>The manifest placement that lists a page among connections instead of the navigation.</summary>
    private const string ConnectionsPlacement = "connections";

    private readonly IInboxService _inbox;
    private readonly IPluginRegistry _plugins;
    private readonly IPluginLoader _loader;
    private readonly IIdentityContext _identity;

    public ServerLayoutService(IInboxService inbox, IPluginRegistry plugins, IPluginLoader loader, IIdentityContext identity)
    {
        _inbox = inbox;
        _plugins = plugins;
        _loader = loader;
        _identity = identity;
    }

    /// <summary>Without a tenant and user the counts are zero; plugin pages do not depend on the viewer.</summary>
    public async Task<UiLayoutData> GetLayoutDataAsync(CancellationToken ct = default)
    {
        int unread = 0, unseen = 0;
        if (!string.IsNullOrEmpty(_identity.TenantId) && !string.IsNullOrEmpty(_identity.UserId))
        {
            var scope = _identity.ToInteractiveScope();
            unread = await _inbox.GetUnreadCountAsync(scope, ct).ConfigureAwait(false);
            unseen = await _inbox.GetUnseenCountAsync(scope, null, ct).ConfigureAwait(false);
        }

        var pages = new List<UiPluginNavItem>();
        var plugins = new List<UiPluginInfo>();
        foreach (var plugin in _plugins.GetPlugins().OrderBy(p => p.Name, StringComparer.OrdinalIgnoreCase))
        {
            var manifest = _loader.GetManifest(plugin.Name);
            var navPages = manifest?.Pages?
                .Where(p => !string.IsNullOrWhiteSpace(p.Key)
                            && !string.Equals(p.Placement, ConnectionsPlacement, StringComparison.OrdinalIgnoreCase))
                .ToList();
            if (manifest is null || navPages is not { Count: > 0 }) continue;

            var key = manifest.EffectiveKey;
            plugins.Add(new UiPluginInfo(key, plugin.Name, navPages[0].Icon));
            pages.AddRange(navPages.Select(p => new UiPluginNavItem(
                $"/apps/{key}/{p.Key}",
                p.Icon ?? "",
                string.IsNullOrWhiteSpace(p.Title) ? p.Key : p.Title)));
        }
        return new UiLayoutData(unread, unseen, pages, plugins);
    }
}
