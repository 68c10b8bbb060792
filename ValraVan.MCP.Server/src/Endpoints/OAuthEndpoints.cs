/*
 * Maps three minimal-API routes under one base path that let a tenant register, read and revoke
 * its OAuth client through IOAuthClientManager. Registration can run without a resolved tenant:
 * the tenant id then comes from the MultiTenancy:DefaultTenantId setting. In that case the request
 * is refused when a client already exists, so the caller cannot get its secret. Read and revoke
 * need authorization and a current tenant from ITenantContext. Both turn any exception into a 500
 * problem response whose detail passes through ExceptionSanitizer. Client-facing errors use error
 * and error_description fields.
 */
using System.Text.Json;
using ValraVan.Infrastructure.MultiTenant;
using ValraVan.SharedKernel;
using ValraVan.Identity.Abstractions;
using Microsoft.AspNetCore.Mvc;

namespace ValraVan.MCP.Server.Endpoints;

/// <summary>
/// OAuth Dynamic Client Registration (RFC 7591) endpoints for tenant OAuth client provisioning.
///
/// Provides self-service OAuth client registration for tenants to access MCP endpoints.
/// Clients are auto-created in Keycloak and credentials stored in Vault.
///
/// Endpoints:
/// - POST {basePath}/register - Register OAuth client (tenant from tenant context or configured default)
/// - GET {basePath}/client - Get client credentials for the current tenant
/// - DELETE {basePath}/client - Revoke OAuth client of the current tenant
///
/// Security:
/// - Registration endpoint is public (no auth required) for DCR compliance
/// - All other endpoints require authorization and a resolved tenant
/// - Client secrets stored in Vault
/// </summary>
public static class OAuthEndpoints
{
    /// <summary>
    /// Maps OAuth client management endpoints to the application pipeline.
    /// </summary>
    public static WebApplication MapMcpOAuthEndpoints(this WebApplication app, string basePath = "/mcp/oauth")
    {
        // All three routes share this prefix and the "OAuth" tag, so with the default base path
        // they resolve to /mcp/oauth/register and /mcp/oauth/client.
        var group = app.MapGroup(basePath)
            .WithTags("OAuth");

        // === DCR: Register OAuth Client ===
        // Public endpoint - no auth required (DCR spec RFC 7591)
        group.MapPost("/register", RegisterClientAsync)
            .WithName("RegisterOAuthClient")
            .WithSummary("Register OAuth client for MCP using Dynamic Client Registration")
            .WithDescription("Registers an OAuth 2.1 client via DCR (RFC 7591). Public endpoint - no prior authentication required. Creates client in Keycloak and stores credentials in Vault.")
            .AllowAnonymous(); // DCR is public per RFC 7591

        // === Read: Get OAuth Client Credentials ===
        group.MapGet("/client", GetClientAsync)
            .WithName("GetOAuthClient")
            .WithSummary("Get OAuth client credentials for current tenant")
            .WithDescription("Returns OAuth client credentials if already registered. Returns 404 if not registered yet.")
            .RequireAuthorization();

        // === Revoke: Delete OAuth Client ===
        group.MapDelete("/client", RevokeClientAsync)
            .WithName("RevokeOAuthClient")
            .WithSummary("Revoke OAuth client registration")
            .WithDescription("Revokes the OAuth client in Keycloak and removes credentials from Vault.")
            .RequireAuthorization();

        // Returning the same app lets startup code chain further Map calls.
        return app;
    }

    /// <summary>
    /// Only RedirectUris is read from the request body; the tenant never comes from the body, only
    /// from context or configuration.
    /// </summary>
    private static async Task<IResult> RegisterClientAsync(
        [FromBody] OAuthRegistrationRequest request,
        [FromServices] IOAuthClientManager clientManager,
        [FromServices] ITenantContext tenantContext,
        [FromServices] IConfiguration configuration,
        [FromServices] ILogger<IOAuthClientManager> logger,
        CancellationToken cancellationToken)
    {
        // Get tenant from tenant context or the configured default tenant
        var currentTenant = tenantContext.Current;
        // A tenant in context always wins; the configured default is used only when Current is
        // null, e.g. no context and a DefaultTenantId of "t1" yields "t1".
        var tenantId = currentTenant?.TenantId ?? configuration["MultiTenancy:DefaultTenantId"];

        // IsNullOrEmpty treats a missing key and an empty value alike, returning 400 before the
        // client manager is called.
        if (string.IsNullOrEmpty(tenantId))
        {
            logger.LogWarning("Anonymous DCR request rejected - no tenant context and MultiTenancy:DefaultTenantId not configured");
            return Results.BadRequest(new
            {
                error = "tenant_required",
                error_description = "Tenant could not be resolved. Either authenticate the request or configure MultiTenancy:DefaultTenantId."
            });
        }

        // A null current tenant is what marks the default-tenant path, both for this log line and
        // for the conflict check below.
        if (currentTenant is null)
        {
            logger.LogInformation("Anonymous DCR request - using configured default tenant: {TenantId}", tenantId);
        }

        try
        {
            logger.LogInformation("Registering OAuth client for tenant {TenantId}", tenantId);

            // An anonymous caller gets no existing client's credentials; a signed-in tenant can read them anyway.
            if (currentTenant is null
                && await clientManager.GetClientAsync(tenantId, cancellationToken).ConfigureAwait(false) is not null)
            {
                // A 409 here means nothing is created or changed; the caller is pointed to the
                // authorized GET route instead.
                logger.LogWarning("DCR request for tenant {TenantId} rejected - client already registered", tenantId);
                return Results.Conflict(new
                {
                    error = "client_already_registered",
                    error_description = "An OAuth client is already registered for this tenant. Use the authenticated client endpoint to retrieve it."
                });
            }

            // A null RedirectUris list is replaced by an empty array, so the manager never
            // receives null.
            var client = await clientManager.EnsureClientRegisteredAsync(
                tenantId,
                request.RedirectUris ?? Array.Empty<string>(),
                cancellationToken).ConfigureAwait(false);

            // Registration returns the registration access token and client URI as well, which the
            // GET route leaves out.
            return Results.Ok(new OAuthRegistrationResponse
            {
                ClientId = client.ClientId,
                ClientSecret = client.ClientSecret,
                RegistrationAccessToken = client.RegistrationAccessToken,
                RegistrationClientUri = client.RegistrationClientUri,
                RedirectUris = client.RedirectUris,
                TokenEndpointAuthMethod = client.TokenEndpointAuthMethod
            });
        }
        catch (InvalidOperationException ex)
        {
            // Only InvalidOperationException becomes a 400 with a sanitized message; any other
            // exception type is not caught here and leaves the handler.
            logger.LogError(ex, "OAuth client registration failed for tenant {TenantId}", tenantId);
            return Results.BadRequest(new
            {
                error = "registration_failed",
                error_description = ExceptionSanitizer.Sanitize(ex)
            });
        }
    }

    private static async Task<IResult> GetClientAsync(
        [FromServices] IOAuthClientManager clientManager,
        [FromServices] ITenantContext tenantContext,
        [FromServices] ILogger<IOAuthClientManager> logger,
        CancellationToken cancellationToken)
    {
        // RequireAuthorization does not guarantee a tenant, so a signed-in caller without one
        // still gets 400 rather than a lookup.
        var tenant = tenantContext.Current;
        if (tenant is null)
        {
            logger.LogWarning("OAuth client lookup attempted without tenant context");
            return Results.BadRequest(new { error = "tenant_required", error_description = "Tenant context not available" });
        }

        try
        {
            var client = await clientManager.GetClientAsync(tenant.TenantId, cancellationToken).ConfigureAwait(false);

            // A null result from the manager is read as "never registered" and reported as 404,
            // not as an error.
            if (client is null)
            {
                return Results.NotFound(new
                {
                    error = "client_not_found",
                    error_description = "OAuth client not registered for this tenant"
                });
            }

            // The response carries the secret but not the registration token or URI, so those
            // fields stay unset in the JSON.
            return Results.Ok(new OAuthRegistrationResponse
            {
                ClientId = client.ClientId,
                ClientSecret = client.ClientSecret,
                RedirectUris = client.RedirectUris,
                TokenEndpointAuthMethod = client.TokenEndpointAuthMethod
            });
        }
        catch (Exception ex)
        {
            // Unlike registration, every exception type is caught here and mapped to 500 with a
            // sanitized detail.
            logger.LogError(ex, "Failed to retrieve OAuth client for tenant {TenantId}", tenant.TenantId);
            return Results.Problem(
                detail: ExceptionSanitizer.Sanitize(ex),
                statusCode: StatusCodes.Status500InternalServerError,
                title: "Retrieval Failed");
        }
    }

    private static async Task<IResult> RevokeClientAsync(
        [FromServices] IOAuthClientManager clientManager,
        [FromServices] ITenantContext tenantContext,
        [FromServices] ILogger<IOAuthClientManager> logger,
        CancellationToken cancellationToken)
    {
        // Revocation is scoped to the tenant in context, so a caller can only revoke its own
        // tenant's client.
        var tenant = tenantContext.Current;
        if (tenant is null)
        {
            logger.LogWarning("OAuth client revocation attempted without tenant context");
            return Results.BadRequest(new { error = "tenant_required", error_description = "Tenant context not available" });
        }

        try
        {
            logger.LogInformation("Revoking OAuth client for tenant {TenantId}", tenant.TenantId);

            // Success returns 204 with no body once the manager call completes without throwing.
            await clientManager.RevokeClientAsync(tenant.TenantId, cancellationToken).ConfigureAwait(false);
            return Results.NoContent();
        }
        catch (Exception ex)
        {
            // Any failure in revocation is logged with the tenant id and reported as a 500 problem
            // titled "Revocation Failed".
            logger.LogError(ex, "OAuth client revocation failed for tenant {TenantId}", tenant.TenantId);
            return Results.Problem(
                detail: ExceptionSanitizer.Sanitize(ex),
                statusCode: StatusCodes.Status500InternalServerError,
                title: "Revocation Failed");
        }
    }
}
