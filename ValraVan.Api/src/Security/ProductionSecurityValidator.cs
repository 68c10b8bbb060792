using Microsoft.Extensions.Configuration;

namespace ValraVan.Api.Security;

/// <summary>
/// Validates that security-sensitive configuration options are not enabled in production environments.
/// Prevents startup with insecure settings that could allow bypass of critical security checks.
/// </summary>
public static class ProductionSecurityValidator
{
    /// <summary>
    /// Checks for dangerous security options that should not be enabled in production.
    /// Returns a description of each dangerous option found; the list is empty when none are set.
    /// </summary>
    public static List<string> GetDangerousOptions(IConfiguration configuration)
    {
        // The result is a list rather than a pass/fail flag, so every offending key can be
        // reported at once instead of stopping at the first.
        var dangerousOptions = new List<string>();

        // Check Keycloak security options
        var keycloakSection = configuration.GetSection("Keycloak");
        // GetValue<bool> yields false for a missing key, so each Keycloak flag counts only when
        // explicitly set to true.
        if (keycloakSection.GetValue<bool>("AllowSelfSignedCertificates"))
            dangerousOptions.Add("Keycloak:AllowSelfSignedCertificates=true");

        if (keycloakSection.GetValue<bool>("DisableAudienceValidation"))
            dangerousOptions.Add("Keycloak:DisableAudienceValidation=true");

        if (keycloakSection.GetValue<bool>("AllowHttpMetadata"))
            dangerousOptions.Add("Keycloak:AllowHttpMetadata=true");

        if (keycloakSection.GetValue<bool>("AllowInsecureCookies"))
            dangerousOptions.Add("Keycloak:AllowInsecureCookies=true");

        // Check Vault certificate validation
        var vaultSection = configuration.GetSection("Vault");
        // Exists() is checked first, so Vault is skipped entirely when unconfigured;
        // ValidateCertificate defaults to true, so only an explicit false counts.
        if (vaultSection.Exists() && !vaultSection.GetValue("ValidateCertificate", true))
            dangerousOptions.Add("Vault:ValidateCertificate=false");

        // Check any API-wide validation bypasses
        if (!configuration.GetValue("Authentication:ValidateAudience", true))
            dangerousOptions.Add("Authentication:ValidateAudience=false");

        // Check MCP DevBypassSecret
        var devBypassSecret = configuration["Mcp:DevBypassSecret"];
        // Any non-empty value counts, whatever it holds; an empty string is treated the same as
        // unset.
        if (!string.IsNullOrEmpty(devBypassSecret))
            dangerousOptions.Add("Mcp:DevBypassSecret is configured (auth bypass risk)");

        // Check Keycloak DevBypassSecret (JWT bearer dev bypass)
        var keycloakDevBypass = configuration["Keycloak:DevBypassSecret"];
        if (!string.IsNullOrEmpty(keycloakDevBypass))
            dangerousOptions.Add("Keycloak:DevBypassSecret is configured (JWT bearer bypass risk)");

        // Check Keycloak DevBypassTenantId
        var keycloakTenantId = configuration["Keycloak:DevBypassTenantId"];
        if (!string.IsNullOrEmpty(keycloakTenantId))
            dangerousOptions.Add("Keycloak:DevBypassTenantId is configured (dev-only tenant override)");

        // Check MCP DevBypassTenantId
        var mcpTenantId = configuration["Mcp:DevBypassTenantId"];
        if (!string.IsNullOrEmpty(mcpTenantId))
            dangerousOptions.Add("Mcp:DevBypassTenantId is configured (dev-only tenant override)");

        // An empty list means no insecure option was found.
        return dangerousOptions;
    }
}
