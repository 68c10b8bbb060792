/*
 * Exposes MCP admin tools that let a caller view and change, for their own tenant, which delivered
 * edge plugins are enabled, disabled or revoked, and which publisher signing keys are revoked.
 * Every tool first resolves the caller's user and tenant from the current HTTP principal, and
 * stops with a JSON error if no user is found. The write tools then update a per-tenant store and,
 * only after that write, notify live bridge sessions so they receive state that already includes
 * the change. Results are always returned as serialized JSON strings with an ok flag rather than
 * as typed objects.
 */
using System.ComponentModel;
using System.Text.Json;
using ValraVan.Application.Abstractions;
using ValraVan.Plugin.Abstractions;
using ValraVan.Identity.Abstractions;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using ModelContextProtocol.Server;

namespace ValraVan.MCP.Tools.McpTools;

/// <summary>
/// Admin MCP tools for edge-plugin lifecycle:
/// disable / enable a delivered edge plugin live so connected bridges refuse + re-queue it. Wraps
/// <see cref="IEdgePluginEnablementStore"/> + the bridge assignment notifier; "lifecycle action for
/// plugins needing an update" is these tools + hot-swap. Never throws — <c>Try&lt;T&gt;</c>.
/// </summary>
[McpServerToolType]
[Authorize]
public sealed class EdgePluginAdminTools
{
    /// <summary>
    /// Per-tenant set of disabled plugin names: read by the status tool and written by
    /// enable/disable and also by revoke/unrevoke.
    /// </summary>
    private readonly IEdgePluginEnablementStore _enablement;
    private readonly IBridgeAssignmentNotifier _notifier;
    private readonly IBridgeAssignmentProvider _assignmentProvider;
    /// <summary>
    /// Publisher signing-key revocation, a separate store from the per-plugin revocation store
    /// below; the two are never updated together.
    /// </summary>
    private readonly IPublisherKeyRevocationStore _revocation;
    private readonly IBridgeTrustAnchorNotifier _anchorNotifier;
    private readonly IEdgePluginRevocationStore _pluginRevocation;
    private readonly IBridgeEdgePluginRevoker _pluginRevoker;
    /// <summary>
    /// Source of the calling principal for TryResolve; outside an HTTP request it yields no
    /// context, and every tool then answers NO_USER.
    /// </summary>
    private readonly IHttpContextAccessor _httpContextAccessor;
    private readonly IIdentityProvider _identityProvider;

    /// <summary>
    /// All nine dependencies are mandatory and are null-checked here, so a missing registration
    /// fails when the tools object is constructed, not on the first tool call.
    /// </summary>
    public EdgePluginAdminTools(
        IEdgePluginEnablementStore enablement, IBridgeAssignmentNotifier notifier,
        IBridgeAssignmentProvider assignmentProvider, IPublisherKeyRevocationStore revocation,
        IBridgeTrustAnchorNotifier anchorNotifier,
        IEdgePluginRevocationStore pluginRevocation, IBridgeEdgePluginRevoker pluginRevoker,
        IHttpContextAccessor httpContextAccessor, IIdentityProvider identityProvider)
    {
        _enablement         = enablement         ?? throw new ArgumentNullException(nameof(enablement));
        _notifier           = notifier           ?? throw new ArgumentNullException(nameof(notifier));
        _assignmentProvider = assignmentProvider ?? throw new ArgumentNullException(nameof(assignmentProvider));
        _revocation         = revocation         ?? throw new ArgumentNullException(nameof(revocation));
        _anchorNotifier     = anchorNotifier     ?? throw new ArgumentNullException(nameof(anchorNotifier));
        _pluginRevocation   = pluginRevocation   ?? throw new ArgumentNullException(nameof(pluginRevocation));
        _pluginRevoker      = pluginRevoker      ?? throw new ArgumentNullException(nameof(pluginRevoker));
        _httpContextAccessor = httpContextAccessor ?? throw new ArgumentNullException(nameof(httpContextAccessor));
        _identityProvider    = identityProvider    ?? throw new ArgumentNullException(nameof(identityProvider));
    }

    [McpServerTool(Title = "Edge plugin status", ReadOnly = true)]
    [Description(
        """
        Show the lifecycle state of delivered edge plugins for your tenant: which are
        ENABLED (authorized in the current bridge assignment) and which are DISABLED (paused — delivered
        but de-authorized). Use before edge_plugin_enable/disable.

        Returns JSON: { enabled: [name], disabled: [name] }.
        """)]
    public async Task<string> edge_plugin_status(CancellationToken ct = default)
    {
        // A missing tenant does not fail resolution; the queries below then run with an empty
        // tenant id.
        if (!TryResolve(out var tenantId, out var userId, out var err)) return err!;

        var scope = new ScopeContext { TenantId = tenantId, UserId = userId };
        // The enabled list is taken from the live assignment rather than the enablement store, so
        // it shows exactly what the provider would hand to bridges right now.
        var assignment = await _assignmentProvider.GetAssignmentAsync(scope, null, ct).ConfigureAwait(false);
        var disabled = await _enablement.GetDisabledAsync(tenantId, ct).ConfigureAwait(false);
        var revoked = await _pluginRevocation.GetRevokedAsync(tenantId, ct).ConfigureAwait(false);

        // Names are sorted so the output is stable across calls, e.g. disabled {"b","a"} is
        // returned as ["a","b"]; a revoked list is returned alongside enabled and disabled.
        return Json(new
        {
            ok = true,
            enabled = assignment.Plugins.Select(p => p.Plugin).OrderBy(n => n).ToArray(),
            disabled = disabled.OrderBy(n => n).ToArray(),
            revoked = revoked.OrderBy(n => n).ToArray(),
        });
    }

    [McpServerTool(Title = "Edge plugin disable", ReadOnly = false)]
    [Description(
        """
        DISABLE a delivered edge plugin for your tenant: drop it from the bridge assignment
        so connected bridges refuse its operations immediately (live re-push). The signed artifact stays
        delivered — this is a reversible pause, not a revoke. Re-enable with edge_plugin_enable.

        Parameter: plugin — the edge plugin name (e.g. 'sql-explorer').
        """)]
    public Task<string> edge_plugin_disable(
        [Description("Edge plugin name, e.g. 'sql-explorer'")] string plugin, CancellationToken ct = default)
        => SetEnabledAsync(plugin, false, ct);

    [McpServerTool(Title = "Edge plugin enable", ReadOnly = false)]
    [Description(
        """
        ENABLE a previously-disabled delivered edge plugin for your tenant: restore it to
        the bridge assignment so connected bridges can run its operations again (live re-push).

        Parameter: plugin — the edge plugin name (e.g. 'sql-explorer').
        """)]
    public Task<string> edge_plugin_enable(
        [Description("Edge plugin name, e.g. 'sql-explorer'")] string plugin, CancellationToken ct = default)
        => SetEnabledAsync(plugin, true, ct);

    /// <summary>
    /// Shared by enable and disable. Identity is checked before the argument, so an unauthenticated
    /// call with a blank name reports NO_USER, not BAD_REQUEST. The name is passed to the store as
    /// given.
    /// </summary>
    private async Task<string> SetEnabledAsync(string plugin, bool enabled, CancellationToken ct)
    {
        if (!TryResolve(out var tenantId, out var userId, out var err)) return err!;
        if (string.IsNullOrWhiteSpace(plugin))
            return Json(new { ok = false, error = "BAD_REQUEST", message = "plugin is required." });

        // The store is written before the notifier runs, so the assignment re-pushed to bridges
        // already reflects the new state; reversing the two would push the old state.
        await _enablement.SetEnabledAsync(tenantId, plugin, enabled, ct).ConfigureAwait(false);
        await _notifier.NotifyAssignmentChangedAsync(tenantId, userId, ct).ConfigureAwait(false);
        // The reported state echoes the requested value; it is not read back from the store.
        return Json(new { ok = true, plugin, state = enabled ? "enabled" : "disabled" });
    }

    [McpServerTool(Title = "Edge plugin revoke", ReadOnly = false)]
    [Description(
        """
        REVOKE a delivered edge plugin for your tenant — the HARD STOP (vs the reversible
        edge_plugin_disable). Revoke: de-authorizes it (drops from the assignment), STOPS redelivering it
        (it won't come back on reconnect), AND sends a signed revoke_plugin to connected bridges so they
        UNLOAD its code immediately (ALC unload + GC pump). Use for a retired or compromised plugin. Undo
        with edge_plugin_unrevoke (the plugin reloads on the bridge's next reconnect).

        Parameter: plugin — the edge plugin name (e.g. 'sql-explorer').
        """)]
    public Task<string> edge_plugin_revoke(
        [Description("Edge plugin name, e.g. 'sql-explorer'")] string plugin, CancellationToken ct = default)
        => SetPluginRevokedAsync(plugin, true, ct);

    [McpServerTool(Title = "Edge plugin unrevoke", ReadOnly = false)]
    [Description(
        """
        UN-REVOKE a delivered edge plugin: clears the revocation + re-enables it, so it is
        authorized again and will be redelivered + reloaded on the bridge's next connect. (Unlike enable,
        this can't reload instantly — the code was unloaded by the revoke; the bridge re-pulls it on reconnect.)

        Parameter: plugin — the edge plugin name (e.g. 'sql-explorer').
        """)]
    public Task<string> edge_plugin_unrevoke(
        [Description("Edge plugin name, e.g. 'sql-explorer'")] string plugin, CancellationToken ct = default)
        => SetPluginRevokedAsync(plugin, false, ct);

    /// <summary>
    /// Shared by revoke and unrevoke. It writes three things in order: the revocation flag, the
    /// enablement flag set to the opposite value, and then a notification to live sessions. Only
    /// revoke also sends the unload command.
    /// </summary>
    private async Task<string> SetPluginRevokedAsync(string plugin, bool revoked, CancellationToken ct)
    {
        if (!TryResolve(out var tenantId, out var userId, out var err)) return err!;
        if (string.IsNullOrWhiteSpace(plugin))
            return Json(new { ok = false, error = "BAD_REQUEST", message = "plugin is required." });

        // Unrevoke always ends with the plugin enabled, even if it was disabled before the revoke:
        // disable, revoke, then unrevoke leaves it enabled.
        await _pluginRevocation.SetRevokedAsync(tenantId, plugin, revoked, ct).ConfigureAwait(false);
        // Revoked ⇒ disabled (stop redelivery + de-authorize); unrevoked ⇒ re-enable.
        await _enablement.SetEnabledAsync(tenantId, plugin, !revoked, ct).ConfigureAwait(false);
        // Propagate the de-authorization/re-authorization (and the redelivery gate) to live bridge sessions.
        await _notifier.NotifyAssignmentChangedAsync(tenantId, userId, ct).ConfigureAwait(false);
        // On revoke, additionally COMMAND connected bridges to unload the plugin code NOW (ALC + GC pump) —
        // the disable above only stops refusing ops; the revoke UNLOADS. They re-load on the next reconnect.
        if (revoked)
            await _pluginRevoker.RevokePluginAsync(tenantId, plugin, ct).ConfigureAwait(false);
        // As with enable/disable, the state here echoes the request, not a store readback.
        return Json(new { ok = true, plugin, state = revoked ? "revoked" : "unrevoked" });
    }

    [McpServerTool(Title = "Publisher key status", ReadOnly = true)]
    [Description(
        """
        Show which trusted publisher signing keys are currently REVOKED for your tenant
        (edge-topology S5d / #278). A revoked key is dropped from the trust anchor pushed to bridges, so
        delivered plugins signed by it no longer verify. Use before edge_publisher_key_revoke/restore.

        Returns JSON: { revoked: [keyId] }.
        """)]
    public async Task<string> edge_publisher_key_status(CancellationToken ct = default)
    {
        // Only the tenant is needed here, so the resolved user id is discarded.
        if (!TryResolve(out var tenantId, out _, out var err)) return err!;
        var revoked = await _revocation.GetRevokedAsync(tenantId, ct).ConfigureAwait(false);
        return Json(new { ok = true, revoked = revoked.OrderBy(k => k).ToArray() });
    }

    [McpServerTool(Title = "Publisher key revoke", ReadOnly = false)]
    [Description(
        """
        REVOKE a trusted publisher signing key by its KeyId (edge-topology S5d / #278 — use
        when a publisher key is compromised). The key is dropped from the trust anchor and re-pushed to every
        connected bridge LIVE, so plugins signed by it stop verifying immediately (not at next reconnect).
        This is the fast path; the durable revocation is removing the key from signing config + redeploy.

        Parameter: keyId — the trusted key's identifier (the 'keyId' shown in plugin-load audit / signing config).
        """)]
    public Task<string> edge_publisher_key_revoke(
        [Description("Trusted publisher KeyId to revoke")] string keyId, CancellationToken ct = default)
        => SetRevokedAsync(keyId, revoked: true, ct);

    [McpServerTool(Title = "Publisher key restore", ReadOnly = false)]
    [Description(
        """
        RESTORE a previously-revoked publisher key by its KeyId — re-adds it to the trust
        anchor and re-pushes live so its signed plugins verify again. Only undoes a runtime revoke; a key
        removed from signing config is gone until re-added there.

        Parameter: keyId — the trusted key's identifier.
        """)]
    public Task<string> edge_publisher_key_restore(
        [Description("Trusted publisher KeyId to restore")] string keyId, CancellationToken ct = default)
        => SetRevokedAsync(keyId, revoked: false, ct);

    /// <summary>
    /// Shared by key revoke and restore. Unlike the plugin paths, it updates only the key store and
    /// re-pushes the trust anchor; the bridge assignment is not notified.
    /// </summary>
    private async Task<string> SetRevokedAsync(string keyId, bool revoked, CancellationToken ct)
    {
        if (!TryResolve(out var tenantId, out _, out var err)) return err!;
        if (string.IsNullOrWhiteSpace(keyId))
            return Json(new { ok = false, error = "BAD_REQUEST", message = "keyId is required." });

        // The store is written before the anchor notification so the re-streamed anchor already
        // includes the change.
        await _revocation.SetRevokedAsync(tenantId, keyId, revoked, ct).ConfigureAwait(false);
        // Re-stream the trust anchor to live bridge sessions so the change takes effect immediately.
        await _anchorNotifier.NotifyTrustAnchorChangedAsync(tenantId, ct).ConfigureAwait(false);
        return Json(new { ok = true, keyId, state = revoked ? "revoked" : "restored" });
    }

    /// <summary>
    /// Resolves the caller's identity. It returns false only when no user id can be found, whether
    /// from a missing HTTP context, a missing principal, or a blank id; on success the error stays
    /// empty.
    /// </summary>
    private bool TryResolve(out string tenantId, out string userId, out string? error)
    {
        // Every out parameter is assigned up front, so each return path leaves them defined.
        tenantId = string.Empty; userId = string.Empty; error = string.Empty;
        var principal = _httpContextAccessor.HttpContext?.User;
        var uid = principal is null ? null : _identityProvider.GetUserId(principal);
        if (string.IsNullOrWhiteSpace(uid))
        {
            error = Json(new { ok = false, error = "NO_USER", message = "Could not resolve the calling user." });
            return false;
        }
        userId = uid;
        // A null tenant becomes an empty string, not a failure, so callers must treat an empty
        // tenant id as a valid result.
        tenantId = (principal is null ? null : _identityProvider.GetTenantId(principal)) ?? string.Empty;
        return true;
    }

    /// <summary>
    /// Anonymous objects are serialized with default options, so the JSON property names match the
    /// C# member names exactly, such as ok, error, plugin and state.
    /// </summary>
    private static string Json(object o) => JsonSerializer.Serialize(o);
}
