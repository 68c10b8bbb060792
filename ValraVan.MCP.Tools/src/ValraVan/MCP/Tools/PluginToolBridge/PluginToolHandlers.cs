using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Security.Claims;
using System.Text.Json;
using ValraVan.Application.Abstractions;
using ValraVan.Plugin.Abstractions;
using ValraVan.Plugin.Abstractions.Consent;
using ValraVan.Plugin.Abstractions.Dispatch;
using ValraVan.Identity.Abstractions;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;
using McpTool = ModelContextProtocol.Protocol.Tool;

namespace ValraVan.MCP.Tools.PluginToolBridge;

/// <summary>
/// Bridges top-level MCP tools (<see cref="McpToolDescriptor"/>) onto the plugin
/// registry. Intercepts the SDK's <c>tools/list</c> and <c>tools/call</c> handlers
/// for any tool name present in <see cref="IMcpToolRegistry"/>, dispatches via
/// <see cref="IPluginRegistry"/>, and surfaces <see cref="PluginResult"/> values
/// to MCP callers in a structured shape.
/// </summary>
public static class PluginToolHandlers
{
    /// <summary>
    /// <c>tools/list</c>. Anonymous callers see an empty list (deny-by-default) unless
    /// <c>Mcp:AllowAnonymousToolList</c> is set; a registry miss also returns an empty set.
    /// </summary>
    public static ValueTask<ListToolsResult> ListAsync(
        RequestContext<ListToolsRequestParams> request, CancellationToken ct)
    {
        var sp = request.Services;
        var registry = sp?.GetService<IMcpToolRegistry>();
        if (registry is null)
            return ValueTask.FromResult(new ListToolsResult { Tools = new List<McpTool>() });

        // An HttpContext may exist for anonymous callers too, so check
        // User.Identity.IsAuthenticated rather than the presence of a context.
        var http = sp?.GetService<IHttpContextAccessor>()?.HttpContext;
        var listReveal = sp?.GetService<Microsoft.Extensions.Configuration.IConfiguration>()
            ?.GetValue<bool>("Mcp:AllowAnonymousToolList") ?? false;
        if (!listReveal && http?.User?.Identity?.IsAuthenticated != true)
            return ValueTask.FromResult(new ListToolsResult { Tools = new List<McpTool>() });

        var descriptors = registry.List();
        var tools = new List<McpTool>(descriptors.Count);
        foreach (var d in descriptors)
        {
            tools.Add(new McpTool
            {
                Name = d.Name,
                Description = d.Description,
                InputSchema = JsonSerializer.SerializeToElement(d.InputSchema)
            });
        }
        return ValueTask.FromResult(new ListToolsResult { Tools = tools });
    }

    /// <summary>
    /// <c>tools/call</c>. Dispatches when the requested tool name matches a
    /// registered <see cref="McpToolDescriptor"/>; otherwise returns an error
    /// result naming the unmatched tool.
    /// </summary>
    public static async ValueTask<CallToolResult> CallAsync(
        RequestContext<CallToolRequestParams> request, CancellationToken ct)
    {
        var sp = request.Services ?? throw new InvalidOperationException("MCP request has no service provider");
        var registry = sp.GetRequiredService<IMcpToolRegistry>();

        var toolName = request.Params?.Name ?? string.Empty;
        var descriptor = registry.TryGet(toolName);
        if (descriptor is null)
        {
            // IsError content tells the agent exactly what happened so it can retry with
            // a known tool name.
            return ToolNotMatched(toolName);
        }

        var pluginRegistry = sp.GetRequiredService<IPluginRegistry>();
        var scope = ResolveScope(sp);

        var argsJson = ArgumentsToJsonDocument(request.Params?.Arguments);
        var pluginRequest = new PluginRequest
        {
            Operation = descriptor.Operation,
            Parameters = argsJson,
            Context = scope,
            OperationString = descriptor.OperationCategory,
            CorrelationId = Guid.NewGuid().ToString()
        };

        var analytics = sp.GetService<IToolAnalyticsStore>();
        var sw = Stopwatch.StartNew();
        PluginResult result;
        try
        {
            result = await pluginRegistry
                .ExecuteAsync(descriptor.PluginKey, pluginRequest, ct)
                .ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            sw.Stop();
            // Failures are recorded in the analytics as well.
            await RecordSafelyAsync(analytics, scope, toolName, false, sw.ElapsedMilliseconds, ex.Message, ct)
                .ConfigureAwait(false);

            // A policy refusal is a request outcome, not a fault: surface it as a
            // structured IsError result that keeps the error code.
            if (MapRefusal(ex, descriptor.PluginKey, descriptor.Operation, sw.Elapsed) is { } refusal)
                return ToCallToolResult(refusal);
            throw;
        }
        sw.Stop();

        await RecordSafelyAsync(analytics, scope, toolName, result.Success, sw.ElapsedMilliseconds,
            result.Success ? null : result.Error, ct).ConfigureAwait(false);

        return ToCallToolResult(result);
    }

    /// <summary>
    /// Maps a plugin-layer refusal exception to a failed <see cref="PluginResult"/>
    /// carrying its error code. Returns null for anything else, which keeps
    /// propagating as a fault.
    /// </summary>
    internal static PluginResult? MapRefusal(Exception ex, string pluginKey, PluginOperation operation, TimeSpan elapsed)
        => ex switch
        {
            PluginConsentException c => PluginResult.Fail(c.Message, c.ErrorCode, pluginKey, operation, elapsed),
            PluginDisabledException d => PluginResult.Fail(d.Message, "PLUGIN_DISABLED", pluginKey, operation, elapsed),
            _ => null
        };

    private static async Task RecordSafelyAsync(
        IToolAnalyticsStore? store, ScopeContext scope, string toolName,
        bool success, long durationMs, string? error, CancellationToken ct)
    {
        if (store is null) return;
        try
        {
            await store.RecordInvocationAsync(scope.TenantId, scope.UserId, new ToolAnalyticsRecord
            {
                ToolName = toolName,
                Success = success,
                DurationMs = durationMs,
                Error = error,
                InvokedAt = DateTime.UtcNow
            }, ct).ConfigureAwait(false);
        }
        catch
        {
            // Analytics must never break a tool call.
        }
    }

    private static CallToolResult ToolNotMatched(string toolName) => new()
    {
        IsError = true,
        Content = new List<ContentBlock>
        {
            new TextContentBlock
            {
                Text = $"No registered MCP tool matched '{toolName}'."
            }
        }
    };

    private static CallToolResult ToCallToolResult(PluginResult result)
    {
        var payload = BuildPayload(result);
        var json = JsonSerializer.Serialize(payload);
        var content = new List<ContentBlock>
        {
            new TextContentBlock { Text = json }
        };
        if (!result.Success && !string.IsNullOrEmpty(result.Error))
        {
            content.Add(new TextContentBlock { Text = $"error: {result.Error}" });
        }
        return new CallToolResult
        {
            IsError = !result.Success,
            Content = content
        };
    }

    private static object BuildPayload(PluginResult result)
    {
        return new
        {
            success = result.Success,
            error = result.Error,
            errorCode = result.ErrorCode,
            type = result.Type.ToString(),
            item = result.Item?.RootElement,
            items = result.Items?.Select(d => d.RootElement).ToList(),
            totalCount = result.TotalCount,
            page = result.Page,
            pageSize = result.PageSize,
            hasMore = result.HasMore,
            nextPageToken = result.NextPageToken,
            cacheKey = result.CacheKey,
            cachedCount = result.CachedCount
        };
    }

    private static ScopeContext ResolveScope(IServiceProvider sp)
    {
        var http = sp.GetService<IHttpContextAccessor>()?.HttpContext;
        var identity = sp.GetRequiredService<IIdentityProvider>();
        var user = http?.User;
        if (user?.Identity?.IsAuthenticated != true)
        {
            throw new UnauthorizedAccessException(
                "MCP tool call requires an authenticated user. " +
                "Ensure the request carries a valid Bearer token.");
        }

        var userId = identity.GetUserId(user) ?? throw new UnauthorizedAccessException(
            "Authenticated principal has no user-id claim.");
        var tenantId = identity.GetTenantId(user) ?? throw new UnauthorizedAccessException(
            "Authenticated principal has no tenant-id claim.");

        var scope = BuildAgentScope(identity, user);

        var lf = sp.GetService<ILoggerFactory>();
        lf?.CreateLogger("ValraVan.MCP.Tools.ScopeResolution").LogInformation(
            "MCP scope resolved user={UserId} tenant={TenantId} hasEmail={HasEmail} storageKey={StorageKey} custodyKey={CustodyKey} azp={Azp} channel={Channel}",
            userId, tenantId, !string.IsNullOrEmpty(scope.Email), scope.StorageUserKey, scope.EffectiveCustodyKey,
            identity.GetClientId(user) ?? "(none)", scope.CallerChannel);

        return scope;
    }

    /// <summary>
    /// Builds the agent <see cref="ScopeContext"/> from a validated principal,
    /// carrying the caller's email and the agent channel.
    ///
    /// The email is read from the <c>email</c> claim, falling back to the
    /// standard email-address claim type.
    /// </summary>
    internal static ScopeContext BuildAgentScope(IIdentityProvider identity, ClaimsPrincipal user)
    {
        var userId = identity.GetUserId(user)
            ?? throw new UnauthorizedAccessException("Authenticated principal has no user-id claim.");
        var tenantId = identity.GetTenantId(user)
            ?? throw new UnauthorizedAccessException("Authenticated principal has no tenant-id claim.");

        var email = user.FindFirst("email")?.Value
                  ?? user.FindFirst(
                      "http://schemas.xmlsoap.org/ws/2005/05/identity/claims/emailaddress")?.Value;

        return ScopeContext.FromAuthenticated(
            userId:        userId,
            tenantId:      tenantId,
            email:         email,
            // The MCP endpoint is an agent channel by definition.
            callerChannel: CallerChannel.Agent);
    }

    private static JsonDocument? ArgumentsToJsonDocument(IDictionary<string, JsonElement>? args)
    {
        if (args is null || args.Count == 0) return null;
        using var ms = new MemoryStream();
        using (var writer = new Utf8JsonWriter(ms))
        {
            writer.WriteStartObject();
            foreach (var kvp in args)
            {
                writer.WritePropertyName(kvp.Key);
                kvp.Value.WriteTo(writer);
            }
            writer.WriteEndObject();
        }
        ms.Position = 0;
        return JsonDocument.Parse(ms);
    }

}
