/*
 * Answers every OTP challenge with an unverified result, no consent token and the sentinel error,
 * so the caller must recognise that error and run Keycloak step-up itself. It also logs the
 * request with the caller's subject id.
 */
using ValraVan.Plugin.Abstractions.Consent;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace ValraVan.Plugin.Host.Consent;

/// <summary>
/// Keycloak-backed OTP provider. Delegates OTP challenge to Keycloak's
/// elicitation flow by returning the well-known sentinel error
/// "OTP_CHALLENGE:keycloak" in <see cref="OtpResult.Error"/>.
/// </summary>
public sealed class KeycloakOtpProvider : IOtpProvider
{
    private readonly IHttpContextAccessor? _httpContext;
    private readonly ILogger<KeycloakOtpProvider> _logger;

    public KeycloakOtpProvider(ILogger<KeycloakOtpProvider> logger,
        IHttpContextAccessor? httpContext = null)
    {
        _httpContext = httpContext;
        _logger = logger;
    }

    public Task<OtpResult> ChallengeAsync(OtpRequest request,
        CancellationToken ct = default)
    {
        // Any null along the accessor, context, user or "sub" claim gives "unknown". The value is
        // used only in the log line.
        var userId = _httpContext?.HttpContext?.User?.FindFirst("sub")?.Value ?? "unknown";

        _logger.LogInformation(
            "OTP challenge requested for {Plugin}.{Capability} (user: {UserId}) — delegating to Keycloak step-up auth",
            request.PluginName, request.Capability, userId);

        // The result never reports success from this provider.
        return Task.FromResult(new OtpResult(
            Verified: false,
            ConsentToken: null,
            Error: "OTP_CHALLENGE:keycloak"));
    }
}
