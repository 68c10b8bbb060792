/*
 * Counts each request to MCP and OAuth discovery paths against a per-caller quota and answers 429
 * once that quota is used up. InvokeAsync skips the check when limiting is disabled, when the path
 * is outside those prefixes, or when it is an exempt health or discovery path. Otherwise
 * GetRateLimitKey picks a bucket by user id, then client id, then remote IP, and GetLimitsForTier
 * picks that tier's limit. The limiter consumes one unit, quota headers go on the response either
 * way, and a refused request gets a JSON error instead of reaching the next component.
 */
using System.Globalization;
using System.Security.Claims;
using ValraVan.Coordination;
using ValraVan.SharedKernel;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.Primitives;

namespace ValraVan.MCP.Server.Middleware;

public class McpRateLimitMiddleware
{
    private readonly RequestDelegate _next;
    private readonly IRateLimiter _rateLimiter;
    private readonly IOptions<McpRateLimitOptions> _options;
    private readonly ILogger<McpRateLimitMiddleware> _logger;

    public McpRateLimitMiddleware(
        RequestDelegate next,
        IRateLimiter rateLimiter,
        IOptions<McpRateLimitOptions> options,
        ILogger<McpRateLimitMiddleware> logger)
    {
        _next = next;
        _rateLimiter = rateLimiter;
        _options = options;
        _logger = logger;
    }

    public async Task InvokeAsync(HttpContext context)
    {
        var config = _options.Value;
        // With Enabled false, nothing is counted and no quota headers are added.
        if (!config.Enabled)
        {
            await _next(context).ConfigureAwait(false);
            return;
        }

        // Only apply to MCP endpoints
        if (!IsMcpEndpoint(context.Request.Path))
        {
            await _next(context).ConfigureAwait(false);
            return;
        }

        // Exempt specific endpoints (health, metadata, etc.)
        if (IsExemptEndpoint(context.Request.Path))
        {
            await _next(context).ConfigureAwait(false);
            return;
        }

        var (partitionKey, tier) = GetRateLimitKey(context);
        var (limit, window) = GetLimitsForTier(tier, config);

        // Each request costs one unit; the request's abort token is passed so the limiter call can
        // stop if the client disconnects.
        var result = await _rateLimiter.ConsumeAsync(
            key: partitionKey,
            limit: limit,
            window: window,
            cost: 1,
            cancellationToken: context.RequestAborted).ConfigureAwait(false);

        // Headers are set before the allow check, so both passing and refused replies report the
        // limit, remaining count and reset time.
        AddRateLimitHeaders(context.Response, result);

        if (!result.IsAllowed)
        {
            _logger.LogWarning(
                "Rate limit exceeded for {Tier} key {Key}: {CurrentCount}/{Limit} requests in {Window}",
                tier, partitionKey, result.CurrentCount, result.Limit, window);

            await WriteRateLimitResponse(context, result, tier).ConfigureAwait(false);
            return;
        }

        _logger.LogDebug(
            "Rate limit check passed for {Tier} key {Key}: {Remaining}/{Limit} remaining",
            tier, partitionKey, result.Remaining, result.Limit);

        await _next(context).ConfigureAwait(false);
    }

    /// <summary>
    /// A plain prefix test that ignores case, so "/MCP/x" and "/mcpx" both count, unlike the
    /// segment matching used elsewhere.
    /// </summary>
    private static bool IsMcpEndpoint(PathString path)
    {
        var pathValue = path.Value ?? string.Empty;
        return pathValue.StartsWith("/mcp", StringComparison.OrdinalIgnoreCase)
            || pathValue.StartsWith("/.well-known/oauth", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Matched by suffix against the whole path, so "/mcp/health" and any path ending in
    /// "/openid-configuration" are exempt.
    /// </summary>
    private static bool IsExemptEndpoint(PathString path)
    {
        var pathValue = path.Value ?? string.Empty;
        // Well-known endpoints stay exempt so clients can discover auth metadata without rate limiting
        return pathValue.EndsWith("/health", StringComparison.OrdinalIgnoreCase)
            || pathValue.EndsWith("/.well-known/oauth-authorization-server", StringComparison.OrdinalIgnoreCase)
            || pathValue.EndsWith("/openid-configuration", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The first non-empty identity wins, so a token carrying both a subject and a client id is
    /// keyed by user. Keys carry a tier prefix, so a user id and an IP with the same text never
    /// share a bucket.
    /// </summary>
    private (string partitionKey, RateLimitTier tier) GetRateLimitKey(HttpContext context)
    {
        var config = _options.Value;

        // Tier 1: Authenticated user ID (highest limit)
        var userId = context.User?.FindFirstValue(ClaimTypes.NameIdentifier)
                     ?? context.User?.FindFirstValue("sub");

        if (!string.IsNullOrEmpty(userId))
        {
            return ($"user:{userId}", RateLimitTier.User);
        }

        // Tier 2: Client ID from authenticated client/token
        var clientId = context.User?.FindFirstValue("client_id")
                       ?? context.User?.FindFirstValue("azp");

        if (!string.IsNullOrEmpty(clientId))
        {
            return ($"client:{clientId}", RateLimitTier.Client);
        }

        // Tier 3: IP address (fallback for anonymous/public access)
        var ipAddress = GetClientIpAddress(context);

        // Every connection with no remote address shares the single bucket "ip:unknown".
        return ($"ip:{ipAddress}", RateLimitTier.Ip);
    }

    private static string GetClientIpAddress(HttpContext context)
    {
        return context.Connection.RemoteIpAddress?.ToString() ?? "unknown";
    }

    /// <summary>
    /// All tiers share one window; with the defaults, a user gets 300, a client 600 and an IP 60
    /// requests per minute.
    /// </summary>
    private static (int limit, TimeSpan window) GetLimitsForTier(RateLimitTier tier, McpRateLimitOptions options)
    {
        return tier switch
        {
            RateLimitTier.User => (options.UserLimit, options.Window),
            RateLimitTier.Client => (options.ClientLimit, options.Window),
            RateLimitTier.Ip => (options.IpLimit, options.Window),
            _ => (options.IpLimit, options.Window)
        };
    }

    private static void AddRateLimitHeaders(HttpResponse response, RateLimitResult result)
    {
        response.Headers["X-RateLimit-Limit"] = result.Limit.ToString(CultureInfo.InvariantCulture);
        response.Headers["X-RateLimit-Remaining"] = result.Remaining.ToString(CultureInfo.InvariantCulture);
        response.Headers["X-RateLimit-Reset"] = result.ResetAt.ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture);

        // Retry-After is sent only on refusal and is rounded up to whole seconds, so 1.2 s becomes
        // 2.
        if (!result.IsAllowed && result.RetryAfter > TimeSpan.Zero)
        {
            response.Headers["Retry-After"] = ((int)Math.Ceiling(result.RetryAfter.TotalSeconds)).ToString(CultureInfo.InvariantCulture);
        }
    }

    private static async Task WriteRateLimitResponse(HttpContext context, RateLimitResult result, RateLimitTier tier)
    {
        context.Response.StatusCode = 429; // Too Many Requests
        context.Response.ContentType = "application/json";

        // The message formats RetryAfter with F0, which rounds to the nearest second, while
        // retryAfterSeconds rounds up; for 1.2 s they read 1 and 2.
        var errorResponse = new
        {
            error = "rate_limit_exceeded",
            message = $"Rate limit exceeded. Please retry after {result.RetryAfter.TotalSeconds:F0} seconds.",
            tier = tier.ToString().ToLowerInvariant(),
            limit = result.Limit,
            remaining = result.Remaining,
            resetAt = result.ResetAt.ToUnixTimeSeconds(),
            retryAfterSeconds = (int)Math.Ceiling(result.RetryAfter.TotalSeconds)
        };

        await context.Response.WriteAsync(
            System.Text.Json.JsonSerializer.Serialize(errorResponse, SafeJson.CamelCase)).ConfigureAwait(false);
    }
}

/// <summary>
/// Settings for McpRateLimitMiddleware; each limit is a request count per Window for one partition
/// key.
/// </summary>
public class McpRateLimitOptions
{
    public bool Enabled { get; set; } = true;
    public TimeSpan Window { get; set; } = TimeSpan.FromMinutes(1);
    public int UserLimit { get; set; } = 300;
    public int ClientLimit { get; set; } = 600;
    public int IpLimit { get; set; } = 60;
}
