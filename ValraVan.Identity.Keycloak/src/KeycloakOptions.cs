using System;
using ValraVan.Identity.Keycloak.Infrastructure;

namespace ValraVan.Identity.Keycloak;

/// <summary>
/// Configuration options for Keycloak identity provider.
///
/// Pattern: Options configured via appsettings.json, validated at startup.
/// Keycloak is API-based, not code-based like Authentik Blueprints.
/// </summary>
public class KeycloakOptions
{
    /// <summary>
    /// Keycloak authority URL (the realm issuer URL).
    /// Output by Terraform after realm creation.
    /// </summary>
    public string Authority { get; set; } = string.Empty;

    /// <summary>
    /// Expected JWT audience (client_id registered in Keycloak).
    /// </summary>
    public string Audience { get; set; } = string.Empty;

    /// <summary>
    /// Valid audiences for this deployment. If empty, audience validation is disabled.
    /// When set, JWT audience must be one of these values.
    /// </summary>
    public string[]? ValidAudiences { get; set; }

    /// <summary>
    /// Explicitly disable audience validation (only for development/self-signed certs).
    /// Default: false (fail-closed for security).
    /// </summary>
    public bool DisableAudienceValidation { get; set; }

    /// <summary>
    /// Resilience options for Keycloak HTTP calls.
    /// </summary>
    public KeycloakResilienceOptions Resilience { get; set; } = new();

    /// <summary>
    /// Allow HTTP (non-HTTPS) metadata fetching.
    /// Default: false (fail-closed for security). Only for development.
    /// </summary>
    public bool AllowHttpMetadata { get; set; }

    /// <summary>
    /// Allow self-signed certificates for HTTPS metadata fetching.
    /// Default: false. Only for development with self-signed certs.
    /// </summary>
    public bool AllowSelfSignedCertificates { get; set; }

    /// <summary>
    /// Allow insecure cookies (HttpOnly: false, SameSite: None) for development.
    /// Default: false. Development only — never in production.
    /// </summary>
    public bool AllowInsecureCookies { get; set; }

    /// <summary>
    /// OAuth2 client ID for service-to-service authentication.
    /// </summary>
    public string? OidcClientId { get; set; }

    /// <summary>
    /// OAuth2 client secret for service-to-service authentication.
    /// </summary>
    public string? OidcClientSecret { get; set; }

    /// <summary>
    /// Public base URL for OIDC callback (e.g., "http://localhost:5001").
    /// Required for OIDC authentication flow.
    /// </summary>
    public string? OidcPublicBaseUrl { get; set; }

    /// <summary>
    /// Keycloak Admin API initial access token for dynamic client registration.
    /// </summary>
    public string? InitialAccessToken { get; set; }

    /// <summary>
    /// Keycloak admin console username (for dynamic client registration).
    /// </summary>
    public string? AdminUser { get; set; }

    /// <summary>
    /// Keycloak admin console password (for dynamic client registration).
    /// </summary>
    public string? AdminPassword { get; set; }

    /// <summary>
    /// Keycloak admin realm for dynamic client registration.
    /// Defaults to "master" if AdminUser/AdminPassword auth is used.
    /// Set to your application realm (e.g., "ValraVan") for realm-scoped admin user auth.
    /// </summary>
    public string? AdminRealm { get; set; }

    /// <summary>
    /// MCP Resource URL - used to identify audience restrictions per RFC 8707.
    /// </summary>
    public string? McpResourceUrl { get; set; }

    /// <summary>
    /// MCP Documentation URL - ChatGPT requires this as VALID URL in well-known metadata.
    /// </summary>
    public string? McpDocumentationUrl { get; set; }

    /// <summary>
    /// MCP scopes supported - ChatGPT REQUIRES these in protected resource metadata.
    /// </summary>
    public string[] McpScopesSupported { get; set; } = { "mcp:tools", "offline_access" };

    /// <summary>
    /// Development dev bypass secret. If empty, dev bypass is disabled (fail-closed).
    /// </summary>
    public string? DevBypassSecret { get; set; }

    /// <summary>
    /// Tenant ID for dev bypass token (used when X-ValraVan-Dev-Bypass succeeds).
    /// </summary>
    public string DevBypassTenantId { get; set; } = "default-tenant";

    /// <summary>
    /// Validates configuration. Throws exception if invalid.
    /// Called at startup to fail-fast if misconfigured.
    /// </summary>
    public void Validate()
    {
        // Authority is checked first, so a config missing both Authority and Audience reports only
        // the Authority error. Whitespace-only values count as missing.
        if (string.IsNullOrWhiteSpace(Authority))
        {
            throw new InvalidOperationException("Keycloak Authority is required");
        }

        // Audience is required even when ValidAudiences is set or DisableAudienceValidation is
        // true; Validate checks neither of those.
        if (string.IsNullOrWhiteSpace(Audience))
        {
            throw new InvalidOperationException("Keycloak Audience is required");
        }

        // If any admin credentials are provided, all should be provided
        if (!string.IsNullOrWhiteSpace(AdminUser) || !string.IsNullOrWhiteSpace(AdminPassword))
        {
            // Reached only when at least one admin credential is non-blank, so leaving both blank
            // passes and skips admin credential checks entirely.
            if (string.IsNullOrWhiteSpace(AdminUser))
            {
                throw new InvalidOperationException("Keycloak AdminUser is required when AdminPassword is provided");
            }
            // Both checks run against the same pair; a blank AdminUser throws before the password
            // is looked at, so only one missing field is reported per call.
            if (string.IsNullOrWhiteSpace(AdminPassword))
            {
                throw new InvalidOperationException("Keycloak AdminPassword is required when AdminUser is provided");
            }
        }
    }
}
