/*
 * Gates JSON-RPC POST requests under /mcp by their method name. A development-only header can swap
 * in a fixed dev identity and skip all later checks. Otherwise bodies over 65536 bytes get 413,
 * and the body is buffered and parsed to read "method". Methods in the public set pass without a
 * login. Any other method needs context.User to be already authenticated when this runs, or it
 * gets a 401 JSON-RPC error. Malformed JSON gets a 400 parse error.
 */
using System.Security.Claims;
using System.Text;
using System.Text.Json;
using ValraVan.SharedKernel;

namespace ValraVan.MCP.Server.Middleware;

public class McpToolAuthenticationMiddleware
{
    private readonly RequestDelegate _next;
    private readonly bool _isDevelopment;
    private readonly string? _devBypassSecret;
    private readonly string _devBypassTenantId;
    private readonly ILogger<McpToolAuthenticationMiddleware> _logger;

    // Methods that can be called without authentication (MCP protocol + discovery)
    private readonly HashSet<string> _publicMethods = new(StringComparer.OrdinalIgnoreCase)
    {
        "initialize",
        "notifications/initialized",
        "notifications/cancelled",
        "notifications/progress",
        "tools/list",        // Allow listing tools without auth
        "resources/list",
        "resources/templates/list",
        "prompts/list",
        "ping"
    };

    public McpToolAuthenticationMiddleware(
        RequestDelegate next,
        IHostEnvironment environment,
        IConfiguration configuration,
        ILogger<McpToolAuthenticationMiddleware> logger)
    {
        _next = next;
        _isDevelopment = environment.IsDevelopment();
        _devBypassSecret = configuration["Mcp:DevBypassSecret"];
        _devBypassTenantId = configuration["Mcp:DevBypassTenantId"] ?? string.Empty;
        _logger = logger;

        // Checked once in the constructor, so the bypass settings are fixed for the middleware's
        // lifetime and not re-read per request.
        if (_isDevelopment && !string.IsNullOrEmpty(_devBypassSecret))
        {
            if (string.IsNullOrEmpty(_devBypassTenantId))
            {
                _logger.LogError("SECURITY: Mcp:DevBypassSecret is set but Mcp:DevBypassTenantId is empty — dev-bypass disabled. Configure both or neither.");
                // Clearing the secret is what turns the bypass off: InvokeAsync only honours it
                // when the secret is non-empty.
                _devBypassSecret = null;
                return;
            }
            _logger.LogWarning("SECURITY: Dev bypass is enabled for MCP authentication. This should ONLY be used in development environments.");
        }
    }

    public async Task InvokeAsync(HttpContext context)
    {
        // Only process POST requests to /mcp endpoint
        if (context.Request.Method == "POST" && context.Request.Path.StartsWithSegments("/mcp"))
        {
            // Check for dev bypass - allows testing without Keycloak auth
            // This bypass is ONLY available in Development environment (server-fixed)
            if (_isDevelopment
                && !string.IsNullOrEmpty(_devBypassSecret)
                && context.Request.Headers.TryGetValue("X-Dev-Bypass", out var bypassHeader)
                && ConstantTimeEquals(bypassHeader.ToString(), _devBypassSecret))
            {
                // Inject a mock identity for testing
                _logger.LogWarning("SECURITY: MCP Auth dev bypass used for request from {RemoteIp}", context.Connection.RemoteIpAddress);

                // An identity that is already authenticated is kept; the dev claims only fill in
                // an anonymous request.
                if (context.User.Identity?.IsAuthenticated != true)
                {
                    var devClaims = new[]
                    {
                        new Claim(ClaimTypes.NameIdentifier, "dev-user"),
                        new Claim("sub", "dev-user"),
                        new Claim("preferred_username", "dev-user"),
                        new Claim(ClaimTypes.Name, "dev-user"),
                        new Claim("tenant_id", _devBypassTenantId),
                        new Claim("azp", "dev-client")
                    };
                    var devIdentity = new ClaimsIdentity(devClaims, "DevBypass");
                    context.User = new ClaimsPrincipal(devIdentity);
                }

                // The bypass path returns here, so it skips the size limit, the body parse and the
                // public-method check.
                await _next(context).ConfigureAwait(false);
                return;
            }

            // Reject oversized requests — ContentLength set by Kestrel, can't be spoofed mid-stream
            if (context.Request.ContentLength > 65536)
            {
                _logger.LogWarning("MCP Auth: Rejected request with ContentLength {Length} exceeding {Max}", context.Request.ContentLength, 65536);
                context.Response.StatusCode = 413;
                context.Response.ContentType = "application/json";
                await context.Response.WriteAsJsonAsync(new
                {
                    jsonrpc = "2.0",
                    error = new { code = -32600, message = "Payload too large" },
                    id = (object?)null
                }).ConfigureAwait(false);
                return;
            }

            // Buffering lets the body be read here and then rewound, so the MCP endpoint can read
            // the same bytes again.
            context.Request.EnableBuffering();
            // leaveOpen keeps disposing the reader from closing the request body that later
            // handlers still need.
            using var reader = new StreamReader(context.Request.Body, Encoding.UTF8, leaveOpen: true);
            var body = await reader.ReadToEndAsync().ConfigureAwait(false);
            // Without this rewind, the next handler would start at the end of the stream and see
            // an empty body.
            context.Request.Body.Position = 0;

            try
            {
                using var jsonDoc = SafeJson.Parse(body);
                string? method = null;

                // Extract method from JSON-RPC request
                if (jsonDoc.RootElement.ValueKind == JsonValueKind.Object
                    && jsonDoc.RootElement.TryGetProperty("method", out var methodElement))
                {
                    method = methodElement.GetString();
                }

                // A missing, non-string-valued-null or empty method counts as non-public, so it
                // needs authentication.
                var isPublicMethod = !string.IsNullOrEmpty(method) && _publicMethods.Contains(method);
                var isAuthenticated = context.User.Identity?.IsAuthenticated ?? false;

                _logger.LogDebug("MCP Auth: Method={Method}, IsPublic={IsPublic}, IsAuthenticated={IsAuthenticated}",
                    method ?? "(missing)", isPublicMethod, isAuthenticated);

                // If it's not a public method and user is not authenticated, reject
                if (!isPublicMethod && !isAuthenticated)
                {
                    _logger.LogInformation("MCP Auth: 401 for unauthenticated {Method}", method ?? "(missing)");
                    context.Response.StatusCode = 401;
                    context.Response.Headers["WWW-Authenticate"] = $"Bearer resource_metadata=\"{context.Request.Scheme}://{context.Request.Host}/.well-known/oauth-protected-resource\"";
                    context.Response.ContentType = "application/json";

                    object? id = null;
                    if (jsonDoc.RootElement.ValueKind == JsonValueKind.Object
                        && jsonDoc.RootElement.TryGetProperty("id", out var idElement))
                    {
                        // Numeric ids are echoed back as long and other ids as strings, so the
                        // client can match the error to its request.
                        id = idElement.ValueKind == JsonValueKind.Number ? idElement.GetInt64()
                            : idElement.GetString();
                    }

                    var errorResponse = new
                    {
                        jsonrpc = "2.0",
                        error = new
                        {
                            code = -32001, // Custom error code for auth required
                            message = "Authentication required"
                        },
                        id
                    };

                    await context.Response.WriteAsJsonAsync(errorResponse).ConfigureAwait(false);
                    return;
                }
            }
            catch (JsonException)
            {
                // Don't expose JSON parse details — they can reveal internals
                _logger.LogWarning("MCP Auth: Rejected request with invalid JSON structure");
                // Parse details stay out of the response; the client only gets the standard
                // JSON-RPC -32700 code with a null id.
                context.Response.StatusCode = 400;
                context.Response.ContentType = "application/json";
                await context.Response.WriteAsJsonAsync(new
                {
                    jsonrpc = "2.0",
                    error = new { code = -32700, message = "Parse error" },
                    id = (object?)null
                }).ConfigureAwait(false);
                return;
            }
        }

        // Reached by public or authenticated requests and by any request that is not a POST under
        // /mcp.
        await _next(context).ConfigureAwait(false);
    }

    private static bool ConstantTimeEquals(string a, string b)
    {
        // Hashing both strings first gives two 32-byte arrays, so FixedTimeEquals always compares
        // equal lengths. Its running time then does not depend on the secret's length or on where
        // the strings first differ.
        var aBytes = System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(a));
        var bBytes = System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(b));
        return System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(aBytes, bBytes);
    }
}
