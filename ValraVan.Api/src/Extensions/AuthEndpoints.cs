using System.Net.WebSockets;
using System.Security.Claims;
using ValraVan.Application.Audit;
using ValraVan.Identity.Abstractions;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using StackExchange.Redis;

namespace ValraVan.Api.Extensions;

/// <summary>
/// Endpoints that the browser hits during OIDC / OTP flows:
/// - <c>/auth/login</c>        — issue the OIDC challenge.
/// - <c>/auth/otp-callback</c> — OTP callback that stamps the step-up attribute.
/// - <c>/me/refresh</c>        — user-initiated step-up checkpoint.
/// - <c>/auth/logout</c>       — clear the cookie session and sign out of the IdP.
/// </summary>
public static class AuthEndpoints
{
    public static void MapAuthEndpoints(this IEndpointRouteBuilder app)
    {
        app.MapGet("/auth/login", async (HttpContext context, IConfiguration config, string? returnUrl, string? address) =>
        {
            if (string.IsNullOrWhiteSpace(config["Keycloak:OidcClientId"]))
            {
                context.Response.StatusCode = StatusCodes.Status501NotImplemented;
                await context.Response.WriteAsync(
                    "Browser authentication not configured. Set Keycloak:OidcClientId " +
                    "(and optionally Keycloak:OidcClientSecret for confidential clients).");
                return;
            }

            // Validate returnUrl to prevent open-redirect attacks.
            returnUrl = IsValidLocalReturnUrl(returnUrl) ? returnUrl : "/";

            var props = new AuthenticationProperties { RedirectUri = returnUrl };

            // The `address` query parameter is untrusted browser input. Its local part
            // is combined with the canonical domain from configuration
            // (`Auth:CanonicalEmailDomain`). A rejected address is dropped silently, so
            // the response never reveals whether an address was accepted.
            var loginHint = BuildCanonicalLoginHint(address, config["Auth:CanonicalEmailDomain"]);
            if (!string.IsNullOrEmpty(loginHint))
            {
                props.Items["login_hint"] = loginHint;
            }

            await context.ChallengeAsync("OpenIdConnect", props);
        }).AllowAnonymous();

        // OTP-callback: the callback the Telegram "Authenticate" button opens
        // in the user's browser. Reachable without an existing session (hence
        // AllowAnonymous). On success it stamps the `last_step_up_at` attribute
        // on the user's Keycloak account; in every case it renders a page that
        // notifies the opener and closes the window.
        app.MapGet("/auth/otp-callback", async (
            HttpContext context,
            ILogger<KeycloakStepUpFreshness> logger,
            IKeycloakUserAttributes? admin,
            string? code,
            string? state,
            string? error) =>
        {
            var success = string.IsNullOrEmpty(error) && !string.IsNullOrEmpty(code);

            // Audit-log the step-up attempt as a session event (best-effort).
            var auditLogger = context.RequestServices.GetService<IAuditLogger>();
            auditLogger?.Log(new AuditEvent
            {
                Action = AuditAction.Login,
                Outcome = success ? AuditOutcome.Success : AuditOutcome.Failure,
                ActorId = context.User?.FindFirst("email")?.Value
                          ?? context.User?.FindFirst("sub")?.Value ?? "unknown",
                ActorType = ActorType.User,
                ResourceType = "session",
                Operation = "otp-step-up",
                Source = "oidc",
                ErrorMessage = success ? null : error,
                IpAddress = context.Connection.RemoteIpAddress?.ToString()
            });
            
            // Stamp the Keycloak step-up attribute so the next message is
            // accepted as freshly authenticated.
            if (success && admin is not null)
            {
                var userId = context.User?.FindFirst("sub")?.Value
                             ?? context.User?.FindFirst(ClaimTypes.NameIdentifier)?.Value;
                if (!string.IsNullOrEmpty(userId))
                {
                    try
                    {
                        var unixNow = DateTimeOffset.UtcNow.ToUnixTimeSeconds()
                            .ToString(System.Globalization.CultureInfo.InvariantCulture);
                        
                        await admin.SetUserAttributeAsync(
                            userId!,
                            "last_step_up_at",
                            unixNow);
                        
                        logger.LogInformation(
                            "Step-up freshness stamped for user {UserId} at {UnixNow}",
                            userId, unixNow);
                    }
                    catch (Exception ex)
                    {
                        // Non-fatal: the OTP-callback already proved identity;
                        // the stamp is a convenience that makes the next message
                        // free.
                        logger.LogWarning(ex,
                            "Failed to stamp last_step_up_at for user {UserId}", userId);
                    }
                }
            }
            
            context.Response.ContentType = "text/html";
            await context.Response.WriteAsync(
                $"<!DOCTYPE html><html><body>" +
                $"<script>window.opener && window.opener.postMessage({{ type: 'oauth-callback', status: '{(success ? "success" : "error")}', message: '' }},window.location.origin);window.close();</script>" +
                $"<p>Verification complete. This window will close automatically.</p></body></html>");
        }).AllowAnonymous();

        // /me/refresh — a user-initiated step-up checkpoint.
        //
        // Without a session the request is sent into the OIDC flow and comes
        // back here afterwards. With a session it refreshes the user's
        // step-up freshness record: the Redis entry (expiring after the
        // configured freshness window) and, best-effort, the Keycloak
        // `last_step_up_at` attribute, then renders a confirmation page.
        app.MapGet("/me/refresh", async (
            HttpContext context,
            IConfiguration config,
            ILogger<KeycloakStepUpFreshness> logger,
            IConnectionMultiplexer? redis,
            IKeycloakUserAttributes? admin) =>
        {
            var userId = context.User?.FindFirst("sub")?.Value
                         ?? context.User?.FindFirst(ClaimTypes.NameIdentifier)?.Value;
            if (string.IsNullOrEmpty(userId))
            {
                if (string.IsNullOrWhiteSpace(config["Keycloak:OidcClientId"]))
                {
                    context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                    await context.Response.WriteAsync("Authentication not configured.");
                    return;
                }

                await context.ChallengeAsync("OpenIdConnect", new AuthenticationProperties { RedirectUri = "/me/refresh" });
                return;
            }

            var unixNow = DateTimeOffset.UtcNow.ToUnixTimeSeconds()
                .ToString(System.Globalization.CultureInfo.InvariantCulture);
            var freshnessSeconds = config.GetValue<int>("Plugins:Telegram:StepUpFreshnessSeconds", 1800);

            if (redis is not null)
            {
                try
                {
                    await redis.GetDatabase().StringSetAsync(
                        "auth:stepup:" + userId,
                        unixNow,
                        TimeSpan.FromSeconds(freshnessSeconds));
                }
                catch (Exception ex)
                {
                    logger.LogWarning(ex,
                        "Failed to stamp Redis step-up freshness for user {UserId}", userId);
                }
            }

            if (admin is not null)
            {
                try
                {
                    await admin.SetUserAttributeAsync(userId, "last_step_up_at", unixNow);
                }
                catch (Exception ex)
                {
                    logger.LogDebug(ex,
                        "Keycloak last_step_up_at write failed for user {UserId} (non-fatal)", userId);
                }
            }

            logger.LogInformation(
                "Step-up freshness refreshed for user {UserId} via /me/refresh", userId);

            context.Response.ContentType = "text/html";
            await context.Response.WriteAsync(
                "<!DOCTYPE html><html><body style=\"font-family:system-ui;padding:2em;max-width:32em;margin:auto\">" +
                "<h2>Session refreshed</h2>" +
                "<p>Your session is fresh again. Head back to your chat — your next message will go through.</p>" +
                "</body></html>");
        }).AllowAnonymous();
        
		app.MapGet("/auth/logout", async (HttpContext context, IConfiguration config) =>
        {
            if (string.IsNullOrWhiteSpace(config["Keycloak:OidcClientId"]))
            {
                context.Response.Redirect("/");
                return;
            }

            // Audit-log the logout event.
            var auditLogger = context.RequestServices.GetService<IAuditLogger>();
            auditLogger?.Log(new AuditEvent
            {
                Action = AuditAction.Logout,
                ActorId = context.User?.FindFirst("email")?.Value
                          ?? context.User?.FindFirst("sub")?.Value ?? "unknown",
                ActorType = ActorType.User,
                TenantId = context.User?.FindFirst("tenant_id")?.Value,
                ResourceType = "session",
                Source = "oidc",
                IpAddress = context.Connection.RemoteIpAddress?.ToString()
            });

            // End the local cookie session.
            await context.SignOutAsync("Cookies");

            // OIDC SignOutAsync triggers the RP-initiated IdP logout so the
            // user is NOT silently re-logged-in by a still-valid Keycloak
            // session on their next request. After the IdP clears its session
            // it redirects back to this Location.
            await context.SignOutAsync("OpenIdConnect", new AuthenticationProperties { RedirectUri = "/" });
        }).AllowAnonymous();
    }

    /// <summary>
    /// Builds the canonical <c>login_hint</c> from the untrusted <c>address</c> query
    /// parameter, or returns <c>null</c> to skip the hint. The input is trimmed and
    /// lowercased; its local part (everything before the first <c>'@'</c>, or the whole
    /// input when it has none) is joined with the trimmed, lowercased
    /// <paramref name="canonicalDomain"/>. When no canonical domain is configured the
    /// normalised input is returned as is.
    ///
    /// Blank input, input containing whitespace or control characters, and an empty
    /// local part all yield <c>null</c>. There is no logging by design: any response
    /// distinguishing an accepted address from a rejected one would turn the login
    /// endpoint into an account-enumeration oracle.
    /// </summary>
    /// <param name="address">The <c>address</c> query parameter, entirely untrusted.</param>
    /// <param name="canonicalDomain">
    /// The canonical email domain from configuration (no hardcoded value).
    /// </param>
    /// <returns>The login hint, or <c>null</c> when the hint should be skipped.</returns>
    public static string? BuildCanonicalLoginHint(string? address, string? canonicalDomain)
    {
		// Blank/absent input → null.
        if (string.IsNullOrWhiteSpace(address))
        {
            return null;
        }

        // OIDC login hints are case-insensitive, so the input is normalised once here.
		var normalizedInput = address.Trim().ToLowerInvariant();
        if (normalizedInput.Any(c => char.IsWhiteSpace(c) || char.IsControl(c)))
        {
            return null;
        }

        // The local part is everything before the first '@'; input without '@'
        // is taken whole.
        var atIndex = normalizedInput.IndexOf('@');
        var localPart = atIndex < 0 ? normalizedInput : normalizedInput.Substring(0, atIndex);

        if (localPart.Length == 0)
        {
            return null;
        }

        var domain = canonicalDomain?.Trim().ToLowerInvariant();
        if (!string.IsNullOrEmpty(domain))
        {
            return localPart + "@" + domain;
        }

        return normalizedInput;
    }

    /// <summary>
    /// Returns <c>true</c> when <paramref name="url"/> is a safe, locally-relative
    /// URL: starts with exactly one <c>'/'</c>, contains no CR/LF characters, and
    /// is a valid relative URI.  This rejects open-redirect targets (absolute
    /// URLs, scheme-relative URLs, CRLF injection).
    /// </summary>
    private static bool IsValidLocalReturnUrl(string? url)
    {
        if (string.IsNullOrEmpty(url))
            return false;

        // Only local paths are accepted.
        if (!url.StartsWith('/'))
            return false;

        // Reject scheme-relative URLs ("//evil.com") — they start with '/' but
        // are not local paths.
        if (url.StartsWith("//", StringComparison.Ordinal))
            return false;

        // Reject back-slash prefix ("\evil.com") — some browsers treat '\' as '/'.
        if (url.StartsWith("/\\", StringComparison.Ordinal))
            return false;

        // Reject CR/LF to prevent CRLF injection into the Location redirect header.
        if (url.Contains('\n') || url.Contains('\r'))
            return false;

        // IsWellFormedUriString with UriKind.Relative rejects most malicious
        // inputs (absolute URLs, unencoded spaces, etc.).
        return Uri.IsWellFormedUriString(url, UriKind.Relative);
    }
}
