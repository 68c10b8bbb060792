using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ValraVan.Application.Abstractions;
using ValraVan.UI.Abstractions;
using ValraVan.UI.Abstractions.Services;

namespace ValraVan.Api.Services;

/// <summary>
/// The edge-location options the Settings page offers: the implicit
/// <c>"server"</c> research target plus the caller's registered edge bridges.
/// The registry holds present and absent devices alike, so the online signal
/// is joined from <see cref="IBridgeInspector"/>:
/// a registered bridge is usable only while its plane is connected.
/// Per-tenant/user, so a bridge the caller does not own is never offered.
/// </summary>
public sealed class ServerEdgeLocationService : IUiEdgeLocationService
{
    private const string ServerLocalCode = "server";
    private const string ServerDisplayName = "ValraVan server";

    private readonly IBridgeRegistry _registry;
    private readonly IBridgeInspector _inspector;
    private readonly IIdentityContext _identity;

    public ServerEdgeLocationService(
        IBridgeRegistry registry,
        IBridgeInspector inspector,
        IIdentityContext identity)
    {
        _registry = registry;
        _inspector = inspector;
        _identity = identity;
    }

    public async Task<IReadOnlyList<UiEdgeLocationOption>> GetBridgeOptionsAsync(
        CancellationToken cancellationToken = default)
    {
        var userId = _identity.UserId;
        var tenantId = _identity.TenantId;
        // Without both a user and a tenant, the result is empty and does not even include the
        // server option.
        if (string.IsNullOrEmpty(userId) || string.IsNullOrEmpty(tenantId))
            return Array.Empty<UiEdgeLocationOption>();

        try
        {
            var entries = await _registry.ListAsync(tenantId, userId, cancellationToken);

            // Ids with a live plane.
            var online = _inspector.Snapshot()
                .Where(s => s.UserId == userId && !string.IsNullOrEmpty(s.InstallId))
                .Select(s => s.InstallId!)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            // Online bridges are listed first, then sorted by display name ignoring case; a blank
            // display name falls back to the bridge id.
            var bridges = entries
                .Select(b => new UiEdgeLocationOption(
                    b.BridgeId,
                    string.IsNullOrWhiteSpace(b.DisplayName) ? b.BridgeId : b.DisplayName,
                    online.Contains(b.BridgeId)))
                .OrderByDescending(o => o.Online)
                .ThenBy(o => o.DisplayName, StringComparer.OrdinalIgnoreCase);

            // The server option is always first and always marked online, ahead of every bridge.
            return new[]
            {
                new UiEdgeLocationOption(ServerLocalCode, ServerDisplayName, true)
            }.Concat(bridges).ToList();
        }
        catch
        {
            // Surface absence rather than a broken page.
            return Array.Empty<UiEdgeLocationOption>();
        }
    }
}
