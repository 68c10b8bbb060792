/*
 * Exposes two AI tool calls over the edge bridges: one lists where operations can run for the
 * calling user, and the other sends one plugin operation to a bridge through the gateway. Both
 * first resolve the user id from the current HTTP principal through the identity provider. If no
 * user id is found, they return a NO_USER error before touching any other service. The listing
 * merges three sources and hands them to EdgeLocationsBuilder: the user's enrolled bridges from
 * the registry, the inspector's live snapshot of connected install ids, and the user's plugin
 * assignment. Every outcome, success or failure, comes back as a JSON string rather than an
 * exception.
 */
using System.Security.Claims;
using System.ComponentModel;
using System.Text.Json;
using ValraVan.Identity.Abstractions;
using ValraVan.Application.Abstractions;
using ValraVan.Plugin.Abstractions;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using ModelContextProtocol.Server;

namespace ValraVan.MCP.Tools.McpTools;

/// <summary>
/// Units 7C+8C — the AI front-door to the edge substrate. <c>edge_locations</c> is the
/// factual inventory the spec demands before an AI agent runs anything (where ops work — the
/// server itself, or your enrolled bridges by name — and what each can do RIGHT NOW). <c>edge_invoke</c>
/// runs an op on one of YOUR plugins wherever it was delivered + assigned, via the existing signed
/// <see cref="IBridgeGateway"/> path. Both are calling-user-scoped (<see cref="IIdentityProvider"/>,
/// same as <c>bridge_assignment_manage</c>); MCP isn't an authorities boundary — the gateway's
/// signed assignment gate is the hard enforcement point.
/// </summary>
[McpServerToolType]
[Authorize]
public sealed class BridgeEdgeTools
{
    private readonly IBridgeGateway _bridgeGateway;
    private readonly IHttpContextAccessor _httpContextAccessor;
    private readonly IIdentityProvider _identityProvider;
    private readonly IBridgeInspector _bridgeInspector;
    private readonly IBridgeRegistry _bridgeRegistry;
    private readonly IBridgeAssignmentProvider _assignmentProvider;

    /// <summary>
    /// Every dependency is null-checked here, so a missing registration fails when the tool is
    /// constructed rather than partway through a call.
    /// </summary>
    public BridgeEdgeTools(
        IBridgeGateway bridgeGateway,
        IHttpContextAccessor httpContextAccessor,
        IIdentityProvider identityProvider,
        IBridgeInspector bridgeInspector,
        IBridgeRegistry bridgeRegistry,
        IBridgeAssignmentProvider assignmentProvider)
    {
        _bridgeGateway = bridgeGateway ?? throw new ArgumentNullException(nameof(bridgeGateway));
        _httpContextAccessor = httpContextAccessor ?? throw new ArgumentNullException(nameof(httpContextAccessor));
        _identityProvider = identityProvider ?? throw new ArgumentNullException(nameof(identityProvider));
        _bridgeInspector = bridgeInspector ?? throw new ArgumentNullException(nameof(bridgeInspector));
        _bridgeRegistry = bridgeRegistry ?? throw new ArgumentNullException(nameof(bridgeRegistry));
        _assignmentProvider = assignmentProvider ?? throw new ArgumentNullException(nameof(assignmentProvider));
    }

    [McpServerTool(Title = "Edge locations", ReadOnly = true)]
    [Description(@"List where edge capabilities can run for you: the ValraVan server and each of your
connected bridges (by name), with which edge plugins/operations each bridge can run right now.

Use this BEFORE edge_invoke to discover a real bridge to target — don't guess a name. Pass the
returned `bridgeId` to edge_invoke(bridge=…).

Returns JSON: { locations: [ { type, bridgeId, displayName, online, plugins:[{name,operations}] } ] }.")]
    public async Task<string> edge_locations(CancellationToken ct = default)
    {
        // HttpContext can be null outside a request; then the principal and user id are both null
        // and the call ends with NO_USER.
        var principal = _httpContextAccessor.HttpContext?.User;
        var userId = principal != null ? _identityProvider.GetUserId(principal) : null;
        if (string.IsNullOrWhiteSpace(userId))
            return Json(new { ok = false, error = "NO_USER", message = "Could not resolve the calling user." });
        // A missing tenant falls back to an empty string, so the registry and assignment lookups
        // always receive a non-null tenant id.
        var tenantId = (principal != null ? _identityProvider.GetTenantId(principal) : null) ?? string.Empty;

        var enrolled = await _bridgeRegistry.ListAsync(tenantId, userId, ct).ConfigureAwait(false);
        // Only sessions belonging to this user that carry a non-empty InstallId count as online.
        // The set ignores case, so "AB12" and "ab12" are the same install.
        var online = _bridgeInspector.Snapshot()
            .Where(s => s.UserId == userId && !string.IsNullOrEmpty(s.InstallId))
            .Select(s => s.InstallId)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        // The assignment is read for the tenant-and-user scope; its Plugins list supplies what
        // each location can run.
        var assignment = await _assignmentProvider.GetAssignmentAsync(
            new ScopeContext { TenantId = tenantId, UserId = userId }, null, ct).ConfigureAwait(false);

        // The builder combines the enrolled bridges, the online set and the assigned plugins into
        // one list of locations.
        var result = EdgeLocationsBuilder.Build(enrolled, online, assignment.Plugins);
        return Json(new { ok = true, locations = result.Locations });
    }

    [McpServerTool(Title = "Edge invoke", ReadOnly = false)]
    [Description(@"Invoke an operation on a DELIVERED edge plugin running on your connected bridge.

ValraVan delivers the (signed) plugin to your bridge, which verifies + loads it; this routes
an operation to it over the signed control channel and returns its result. The bridge enforces
authorization via its signed assignment — only assigned plugin/operations run.

Parameters:
- plugin: edge plugin name (e.g. 'edge-demo')
- operation: operation to run (e.g. 'ping', 'echo')
- params: optional JSON arguments for the operation (default '{}')

Examples:
- edge_invoke(plugin='edge-demo', operation='ping')
- edge_invoke(plugin='edge-demo', operation='echo', params='{\""hello\"":\""world\""}')
- edge_invoke(plugin='edge-demo', operation='ping', bridge='<bridgeId from edge_locations>')

Parameters:
- bridge: optional bridge to target (the `bridgeId` from edge_locations). Omit to use your
  only/first connected bridge; if it isn't connected you'll get BRIDGE_OFFLINE.

Returns: the plugin's result JSON, or a structured error (e.g. NOT_ASSIGNED, PLUGIN_NOT_AVAILABLE,
BRIDGE_OFFLINE, BRIDGE_UNAVAILABLE).")]
    public async Task<string> edge_invoke(
        [Description("Edge plugin name, e.g. 'edge-demo'")] string plugin,
        [Description("Operation to run, e.g. 'ping'")] string operation,
        [Description("Optional JSON arguments (default '{}')")] string? @params = null,
        [Description("Optional bridge to target (bridgeId from edge_locations); omit for your first bridge")] string? bridge = null,
        CancellationToken ct = default)
    {
        var principal = _httpContextAccessor.HttpContext?.User;
        var userId = principal != null ? _identityProvider.GetUserId(principal) : null;
        if (string.IsNullOrWhiteSpace(userId))
            return Json(new { ok = false, error = "NO_USER", message = "Could not resolve the calling user." });
        // Arguments are checked only after the user is resolved, so a call with no user and no
        // plugin reports NO_USER, not BAD_REQUEST.
        if (string.IsNullOrWhiteSpace(plugin) || string.IsNullOrWhiteSpace(operation))
            return Json(new { ok = false, error = "BAD_REQUEST", message = "plugin and operation are required." });

        // Blank params become "{}" so the plugin always gets a JSON object. A blank or whitespace
        // bridge becomes null, which leaves the choice of bridge to the gateway instead of sending
        // an id like "  ".
        var result = await _bridgeGateway.ExecutePluginOpOnBridgeAsync(
            userId,
            plugin,
            operation,
            string.IsNullOrWhiteSpace(@params) ? "{}" : @params,
            null,
            string.IsNullOrWhiteSpace(bridge) ? null : bridge,
            ct).ConfigureAwait(false);

        // On failure the gateway's error code and message pass through unchanged, echoed alongside
        // the plugin and operation that were asked for.
        return result.Success
            ? Json(new { ok = true, plugin, operation, result = ParseOrRaw(result.ResultJson) })
            : Json(new { ok = false, plugin, operation, error = result.ErrorCode, message = result.ErrorMessage });
    }

    /// <summary>
    /// Uses the serializer's default options, so the anonymous objects keep their lowercase
    /// property names exactly as written.
    /// </summary>
    private static string Json(object o) => JsonSerializer.Serialize(o);

    /// <summary>
    /// Lets the plugin's result nest inside the reply as real JSON rather than as an escaped
    /// string, with a fallback for text that is not JSON.
    /// </summary>
    private static object? ParseOrRaw(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
            return null;
        try
        {
            // Clone detaches the element from its JsonDocument, so the returned value stays
            // readable after the document is released.
            var root = JsonDocument.Parse(json!).RootElement;
            return root.Clone();
        }
        catch { return json; }
    }
}
