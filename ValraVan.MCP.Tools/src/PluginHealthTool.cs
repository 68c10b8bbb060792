/*
 * Exposes a read-only MCP tool, plugin_health, that returns per-operation health for loaded
 * plugins, optionally filtered by plugin key. Each call first builds a scope from the current HTTP
 * user: the user id, tenant id and optional email. It then passes that scope, the filter and the
 * cancellation token to the plugin health service and serializes the response. Any failure,
 * including missing authentication or claims, is logged as a warning and turned into an empty
 * response, so the caller gets JSON either way.
 */
using System.ComponentModel;
using System.Security.Claims;
using System.Text.Json;
using System.Text.Json.Serialization;
using ValraVan.Identity.Abstractions;
using ValraVan.Application.Abstractions.Plugins;
using ValraVan.Plugin.Abstractions;
using ValraVan.Plugin.Abstractions.Consent;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using ModelContextProtocol.Server;

namespace ValraVan.MCP.Tools.McpTools;

[Authorize]
[McpServerToolType]
public sealed class PluginHealthTool
{
    /// <summary>
    /// Web defaults give camel-case property names, and the converter writes enum values as
    /// camel-case strings instead of numbers.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = false,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) }
    };

    private readonly IPluginHealthService _service;
    private readonly IIdentityProvider _identityProvider;
    private readonly IHttpContextAccessor _httpContextAccessor;
    private readonly ILogger<PluginHealthTool> _logger;

    public PluginHealthTool(
        IPluginHealthService service,
        IIdentityProvider identityProvider,
        IHttpContextAccessor httpContextAccessor,
        ILogger<PluginHealthTool> logger)
    {
        _service = service;
        _identityProvider = identityProvider;
        _httpContextAccessor = httpContextAccessor;
        _logger = logger;
    }

    /// <summary>
    /// These hints tell clients the tool has no side effects and can be called repeatedly with the
    /// same outcome.
    /// </summary>
    [McpServerTool(
        Title = "Plugin Health",
        ReadOnly = true,
        Idempotent = true,
        Destructive = false,
        OpenWorld = false)]
    [Description(
        "Returns per-operation health for loaded plugins. Each op carries: status (ok|degraded|broken|unknown) " +
        "derived from invocation analytics, recent success/fail counts, last success/failure timestamps " +
        "(null in v1 — analytics store doesn't track per-tool timestamps yet), last error, a canonical " +
        "example invocation, and the MCP tool name to look up the full input schema via tools/list. " +
        "Call once to see what works before invoking any plugin op — avoids trial-and-error.")]
    public async Task<string> plugin_health(
        [Description("Optional plugin key filter (e.g. 'jira'). Omit to get all loaded plugins.")]
        string? pluginName = null,
        System.Threading.CancellationToken ct = default)
    {
        try
        {
            // The scope is resolved inside the try block. Authentication or claim failures thrown
            // while building it are caught below and answered with an empty list rather than
            // escaping the tool.
            var scope = GetCurrentScopeContext();
            var result = await _service.GetAsync(scope, pluginName, ct).ConfigureAwait(false);
            return JsonSerializer.Serialize(result, JsonOpts);
        }
        catch (Exception ex)
        {
            // Every exception type is caught, so a cancellation through ct also lands here. The
            // fallback carries no plugins and is stamped with the current UTC time.
            _logger.LogWarning(ex, "plugin_health call failed (pluginName={Plugin}); returning empty list", pluginName);
            // Always return a list — never throw from an MCP tool.
            return JsonSerializer.Serialize(
                new PluginHealthResponse(DateTime.UtcNow, Array.Empty<PluginHealth>()),
                JsonOpts);
        }
    }

    private ScopeContext GetCurrentScopeContext()
    {
        // HttpContext is null outside a request; a missing or unauthenticated principal is
        // rejected before any claim is read.
        var principal = _httpContextAccessor.HttpContext?.User;
        if (principal == null || principal.Identity?.IsAuthenticated != true)
            throw new InvalidOperationException(
                "MCP tool call requires authentication. Ensure the request carries a valid Bearer token.");

        // User id and tenant id are both mandatory. A token missing either one throws here, and
        // the caller then receives the empty fallback list.
        var userId = _identityProvider.GetUserId(principal)
            ?? throw new InvalidOperationException("Authenticated user has no user ID claim (sub). Token is malformed.");
        var tenantId = _identityProvider.GetTenantId(principal)
            ?? throw new InvalidOperationException(
                "Authenticated user has no tenant claim (tenant_id). Configure Keycloak to include tenant_id " +
                "in the token or set Mcp:DevBypassTenantId.");
        // Email is optional: the short 'email' claim is tried first, then the ClaimTypes.Email URI
        // form, and null is used when neither exists.
        var email = principal.FindFirst("email")?.Value
                    ?? principal.FindFirst(ClaimTypes.Email)?.Value;

        // The scope is tagged as coming from the MCP channel.
        return ScopeContext.FromAuthenticated(userId, tenantId, email, callerChannel: CallerChannel.Mcp);
    }
}
