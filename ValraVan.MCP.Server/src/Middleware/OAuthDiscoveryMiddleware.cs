using ValraVan.Infrastructure.MultiTenant;
using ValraVan.MCP.Infrastructure.Caching;
using ValraVan.MCP.Infrastructure.Factories;
using ValraVan.Identity.Abstractions;

namespace ValraVan.MCP.Server.Middleware;

/// <summary>
/// Middleware that serves OAuth discovery endpoints for Claude Code integration.
/// This middleware implements the MCP OAuth discovery contract by fetching
/// OIDC metadata from Keycloak and exposing it at the well-known endpoint.
/// It also sets up proper WWW-Authenticate responses for unauthenticated requests.
/// </summary>
public class OAuthDiscoveryMiddleware
{
    /// <summary>
    /// Answers the well-known OAuth discovery paths itself and never calls the next middleware for
    /// them. For /mcp it rewrites the WWW-Authenticate header on 401 responses.
    /// </summary>
    private readonly RequestDelegate _next;
    private readonly IOidcDiscovery _oidcDiscovery;
    private readonly ITenantContext _tenantContext;
    private readonly IMcpCacheProvider _cacheProvider;
    private readonly IMcpServiceFactory _serviceFactory;
    private readonly IConfiguration _configuration;
    private readonly ILogger<OAuthDiscoveryMiddleware> _logger;
    /// <summary>
    /// Upstream OIDC metadata is cached per tenant for one hour. This matches the max-age=3600 sent
    /// to clients.
    /// </summary>
    private static readonly TimeSpan DiscoveryCacheTtl = TimeSpan.FromHours(1);

    public OAuthDiscoveryMiddleware(
        RequestDelegate next,
        IOidcDiscovery oidcDiscovery,
        ITenantContext tenantContext,
        IMcpCacheProvider cacheProvider,
        IMcpServiceFactory serviceFactory,
        IConfiguration configuration,
        ILogger<OAuthDiscoveryMiddleware> logger)
    {
        _next = next;
        _oidcDiscovery = oidcDiscovery;
        _tenantContext = tenantContext;
        _cacheProvider = cacheProvider;
        _serviceFactory = serviceFactory;
        _configuration = configuration;
        _logger = logger;
    }

    public async Task InvokeAsync(HttpContext context)
    {
        // Handle OAuth Protected Resource Metadata endpoint (for Claude Code discovery)
        // This must be checked BEFORE the 401 handler since Claude Code checks this first
        if (context.Request.Path == "/.well-known/oauth-protected-resource" ||
            context.Request.Path == "/.well-known/oauth-protected-resource/mcp")
        {
            await HandleProtectedResourceMetadataAsync(context).ConfigureAwait(false);
            return;
        }

        // Handle OAuth discovery endpoint(s) - tenant-specific and tenant-less
        if (context.Request.Path == "/.well-known/oauth-authorization-server" ||
            context.Request.Path == "/.well-known/oauth-authorization-server/mcp" ||
            context.Request.Path == "/mcp/.well-known/oauth-authorization-server" ||
            context.Request.Path.StartsWithSegments("/.well-known/oauth-authorization-server/realms") ||
            context.Request.Path.StartsWithSegments("/.well-known/openid-configuration/realms"))
        {
            await HandleDiscoveryRequestAsync(context).ConfigureAwait(false);
            return;
        }

        // Check if this is a request to the /mcp path that might need OAuth headers
        // If the response will be a 401, we need to add proper WWW-Authenticate headers
        var isMcpPath = context.Request.Path.StartsWithSegments("/mcp");
        // The header can only change before the response starts. OnStarting runs after any later
        // middleware has set the status code, including 401s produced by
        // McpToolAuthenticationMiddleware or by the framework.
        if (isMcpPath)
        {
            // Register a callback to inject headers if 401 is returned
            var resourceMetadataUrl = $"{context.Request.Scheme}://{context.Request.Host}/.well-known/oauth-protected-resource";
            context.Response.OnStarting(state =>
            {
                var ctx = (HttpContext)state;
                // The resource_metadata URL is built from the request's own scheme and host, so it
                // follows whatever host the client used.
                if (ctx.Response.StatusCode == 401)
                {
                    // Remove any existing WWW-Authenticate headers (even empty Bearer from .NET)
                    ctx.Response.Headers.Remove("WWW-Authenticate");
                    ctx.Response.Headers["WWW-Authenticate"] =
                        $"Bearer resource_metadata=\"{resourceMetadataUrl}\"";
                }
                return Task.CompletedTask;
            }, context);
        }

        // Continue to next middleware
        await _next(context).ConfigureAwait(false);
    }

    /// <summary>
    /// Handles the OAuth Protected Resource Metadata endpoint for Claude Code discovery.
    /// This endpoint follows RFC 9728 and tells clients how to authenticate to this MCP server.
    /// The resource is reported with the /mcp suffix.
    /// </summary>
    private async Task HandleProtectedResourceMetadataAsync(HttpContext context)
    {
        try
        {
            // Get tenant context for authorization server URL
            var tenant = _tenantContext.Current;
            // The tenant falls back to configuration, then to a fixed id, when no tenant is
            // resolved.
            var tenantId = _configuration["MultiTenancy:DefaultTenantId"] ?? "acme-corp";
            var effectiveTenantId = tenant?.TenantId ?? tenantId;
            var issuerUrl = _configuration["Keycloak:Authority"] ?? $"http://localhost:8080/realms/{effectiveTenantId}";

            // Build the protected resource metadata
            // RFC 9728 - OAuth 2.0 Protected Resource Metadata
            var resourceUrl = $"{context.Request.Scheme}://{context.Request.Host}/mcp";
            // The authorization server is this host, not the identity provider. Clients then fetch
            // /.well-known/oauth-authorization-server from here and get the rewritten metadata.
            var authServerUrl = $"{context.Request.Scheme}://{context.Request.Host}";
            var metadata = new
            {
                resource = resourceUrl,
                authorization_servers = new[]
                {
                    authServerUrl  // Points to THIS server for discovery, not Keycloak directly
                },
                bearer_methods_supported = new[] { "header" },
                scopes_supported = new[] { "openid", "profile", "email", "offline_access" },
                resource_documentation = "https://github.com/anthropics/claude-code"
            };

            _logger.LogInformation("Protected resource metadata for {ResourceUrl}, auth: {AuthServer}",
                resourceUrl, authServerUrl);

            context.Response.ContentType = "application/json";
            context.Response.Headers["Cache-Control"] = "public, max-age=3600";
            await context.Response.WriteAsJsonAsync(metadata).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error handling protected resource metadata request");
            context.Response.StatusCode = StatusCodes.Status500InternalServerError;
            await context.Response.WriteAsync("Internal server error").ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Handles the OAuth discovery request by fetching or returning cached metadata.
    /// </summary>
    private async Task HandleDiscoveryRequestAsync(HttpContext context)
    {
        try
        {
            // Get tenant context
            var tenant = _tenantContext.Current;
            var tenantId = _configuration["MultiTenancy:DefaultTenantId"] ?? "acme-corp";
            var effectiveTenantId = tenant?.TenantId ?? tenantId;

            _logger.LogDebug("OAuth discovery request for tenant: {TenantId}", effectiveTenantId);

            // Build issuer URL
            // For internal Docker communication, use the InternalUrl which points to host.docker.internal
            // For external clients (Claude Code), rewrite URLs to use the configured Keycloak Authority
            var internalUrl = _configuration["Keycloak:InternalUrl"];
            var keycloakAuthority = _configuration["Keycloak:Authority"];

            string issuerUrl;
            // InternalUrl takes precedence over Authority for the upstream fetch. It is the URL
            // swapped out later by RewriteUrl.
            if (!string.IsNullOrEmpty(internalUrl))
            {
                // Use internal URL for discovery (Docker -> host)
                issuerUrl = internalUrl;
                _logger.LogDebug("Using internal Keycloak URL for discovery: {InternalUrl}", issuerUrl);
            }
            else if (!string.IsNullOrEmpty(keycloakAuthority))
            {
                issuerUrl = keycloakAuthority;
                _logger.LogDebug("Using configured Keycloak Authority: {Authority}", issuerUrl);
            }
            else
            {
                issuerUrl = $"http://localhost:8080/realms/{effectiveTenantId}";
                _logger.LogDebug("Using default Keycloak URL: {IssuerUrl}", issuerUrl);
            }

            // Check cache first
            var cacheKey = $"oauth:discovery:{effectiveTenantId}";
            // The cache key uses only the tenant id, not issuerUrl. Changing the Keycloak settings
            // takes effect only after the cached entry expires.
            var metadata = await _cacheProvider.GetOrCreateAsync(
                cacheKey,
                async () =>
                {
                    // Run the external call through the service factory for resilience
                    var result = await _serviceFactory.ExecuteWithResilienceAsync(
                        async ct =>
                        {
                            _logger.LogInformation("Fetching OIDC discovery metadata for {IssuerUrl} (tenant: {TenantId})",
                                issuerUrl, effectiveTenantId);
                            return await _oidcDiscovery.DiscoverAsync(issuerUrl, ct).ConfigureAwait(false);
                        },
                        CancellationToken.None).ConfigureAwait(false);

                    return result;
                },
                DiscoveryCacheTtl,
                CancellationToken.None).ConfigureAwait(false);

            // A null result is treated as the provider being unreachable and answered with 503.
            if (metadata == null)
            {
                _logger.LogError("Failed to retrieve OIDC metadata for tenant: {TenantId}", effectiveTenantId);
                context.Response.StatusCode = StatusCodes.Status503ServiceUnavailable;
                await context.Response.WriteAsync("OAuth discovery service unavailable").ConfigureAwait(false);
                return;
            }

            // When running in Docker, the discovered metadata contains internal URLs (InternalUrl)
            // Claude Code cannot reach them, so we rewrite them to use the external Keycloak Authority
            var externalAuthority = keycloakAuthority ?? issuerUrl;

            _logger.LogDebug("Rewriting OIDC URLs from {Internal} to {External}", internalUrl, externalAuthority);

            // Without a registration endpoint from Keycloak, the local registration endpoint is advertised.
            var rewrittenRegistrationEndpoint = !string.IsNullOrEmpty(metadata.RegistrationEndpoint)
                ? RewriteUrl(metadata.RegistrationEndpoint)
                : $"{context.Request.Scheme}://{context.Request.Host}/mcp/oauth/register";

            // Only the endpoint URLs come from the upstream document. The capability lists are
            // fixed here and advertise only the code flow with S256 PKCE.
            var discoveryResponse = new
            {
                issuer = RewriteUrl(metadata.Issuer),
                authorization_endpoint = RewriteUrl(metadata.AuthorizationEndpoint),
                token_endpoint = RewriteUrl(metadata.TokenEndpoint),
                registration_endpoint = rewrittenRegistrationEndpoint,
                jwks_uri = RewriteUrl(metadata.JwksUri),
                response_types_supported = new[] { "code" },
                response_modes_supported = new[] { "query" },
                grant_types_supported = new[] { "authorization_code", "refresh_token" },
                code_challenge_methods_supported = new[] { "S256" },
                token_endpoint_auth_methods_supported = new[] { "client_secret_basic", "client_secret_post", "private_key_jwt" },
                scopes_supported = new[] { "openid", "profile", "email", "offline_access" },
                claims_supported = new[] { "sub", "iss", "aud", "exp", "iat", "tenant_id", "email", "name", "preferred_username" },
                claims_parameter_supported = false,
                request_parameter_supported = false,
                service_documentation = "https://github.com/anthropics/claude-code",
                ui_locales_supported = new[] { "en-US" }
            };

            _logger.LogInformation("OAuth discovery metadata returned for tenant: {TenantId}", effectiveTenantId);

            context.Response.ContentType = "application/json";
            context.Response.Headers["Cache-Control"] = "public, max-age=3600";
            await context.Response.WriteAsJsonAsync(discoveryResponse).ConfigureAwait(false);

            string RewriteUrl(string? url)
            {
                if (!string.IsNullOrEmpty(url) && !string.IsNullOrEmpty(internalUrl))
                {
                    return url.Replace(internalUrl, externalAuthority);
                }
                return url ?? "";
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error handling OAuth discovery request");
            context.Response.StatusCode = StatusCodes.Status500InternalServerError;
            await context.Response.WriteAsync("Internal server error during OAuth discovery").ConfigureAwait(false);
        }
    }
}
