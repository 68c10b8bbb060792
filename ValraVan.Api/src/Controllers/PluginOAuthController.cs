/*
 * Starts an OAuth authorization for a plugin on behalf of the signed-in user and tenant, completes
 * it when the provider redirects back, and reports or removes the resulting connection. Both start
 * endpoints read the user, tenant and email claims, get an authorization URL, state and CSRF nonce
 * from the credential service, and store the nonce in a short-lived cookie named after the state.
 * The anonymous callback must come after a start: it finds that cookie by the returned state,
 * deletes it, and passes code, state and nonce back to the service. The outcome becomes a small
 * HTML page that messages the opener window and then closes.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Authorization;
using ValraVan.Application.Abstractions.Plugins;
using ValraVan.Plugin.Abstractions.OAuth;
using ValraVan.Plugin.Host.OAuth;
using Microsoft.Extensions.Options;

namespace ValraVan.Api.Controllers;

[ApiController]
[Route("api/plugins/oauth")]
[Authorize]
public sealed class PluginOAuthController : ControllerBase
{
    private readonly IPluginCredentialService _credentialService;
    /// <summary>
    /// Optional; when no store is registered, the providers endpoint lists only the installed
    /// providers.
    /// </summary>
    private readonly ITenantOAuthProviderStore? _tenantStore;
    private readonly PluginOAuthOptions _options;

    public PluginOAuthController(
        IPluginCredentialService credentialService,
        IOptions<PluginOAuthOptions> options,
        ITenantOAuthProviderStore? tenantStore = null)
    {
        _credentialService = credentialService;
        _tenantStore = tenantStore;
        _options = options.Value;
    }

    [HttpGet("start")]
    public async Task<IActionResult> StartAuthorizationRedirect(
        [FromQuery] string provider,
        [FromQuery] string pluginName,
        [FromQuery] string[]? scope,
        CancellationToken ct)
    {
        // The "sub" claim wins over the name-identifier claim; with neither present the request is
        // refused before the service is called.
        var userId = User.FindFirst("sub")?.Value ?? User.FindFirst(ClaimTypes.NameIdentifier)?.Value;
        if (string.IsNullOrEmpty(userId)) return Unauthorized("No user identity");

        var tenantId = User.FindFirst("tenant_id")?.Value;
        if (string.IsNullOrEmpty(tenantId)) return Unauthorized("No tenant claim");

        // Email is optional; an absent claim is passed on as an empty string instead of null.
        var userEmail = User.FindFirst("email")?.Value
            ?? User.FindFirst(ClaimTypes.Email)?.Value
            ?? string.Empty;

        OAuthStartResult start;
        try
        {
            start = await _credentialService.StartAuthorizationAsync(
                provider, pluginName, userId, tenantId,
                scope is { Length: > 0 } ? scope : null,
                ct, userEmail);
        }
        catch (ArgumentException ex)
        {
            // An unknown or unconfigured provider, as /authorize answers it.
            return BadRequest(new { error = ex.Message });
        }

        // The cookie is set on the redirect response itself, so the browser holds it before it
        // reaches the provider.
        AppendCsrfCookie(start.State, start.CsrfNonce);
        return Redirect(start.AuthorizationUrl);
    }

    private void AppendCsrfCookie(string state, string csrfNonce)
    {
        // Without a nonce no cookie is written, and the callback will then pass null as the nonce.
        if (string.IsNullOrEmpty(csrfNonce)) return;
        Response.Cookies.Append(CsrfCookieName(state), csrfNonce,
            new CookieOptions
            {
                HttpOnly = true,
                Secure = Request.IsHttps,
                SameSite = SameSiteMode.Lax,
                MaxAge = TimeSpan.FromMinutes(15),
                Path = "/api/plugins/oauth"
            });
    }

    [HttpPost("authorize")]
    public async Task<IActionResult> StartAuthorization(
        [FromBody] StartOAuthRequest request,
        CancellationToken ct)
    {
        var userId = User.FindFirst("sub")?.Value ?? User.FindFirst(ClaimTypes.NameIdentifier)?.Value;
        if (string.IsNullOrEmpty(userId))
            return Unauthorized("No user identity");

        var tenantId = User.FindFirst("tenant_id")?.Value;
        if (string.IsNullOrEmpty(tenantId))
            return Unauthorized("No tenant claim");

        try
        {
            var userEmail = User.FindFirst("email")?.Value
                ?? User.FindFirst(ClaimTypes.Email)?.Value
                ?? string.Empty;

            var start = await _credentialService.StartAuthorizationAsync(
                request.Provider,
                request.PluginName,
                userId,
                tenantId,
                request.Scopes,
                ct,
                userEmail);

            AppendCsrfCookie(start.State, start.CsrfNonce);
            // Same flow as the GET start, but the URL and state go back as JSON instead of as a
            // redirect.
            return Ok(new { url = start.AuthorizationUrl, state = start.State });
        }
        catch (ArgumentException ex)
        {
            return BadRequest(new { error = ex.Message });
        }
    }

    /// <summary>
    /// One cookie per state keeps parallel flows in one browser apart; state "abc" gives the cookie
    /// "oauth-csrf-abc".
    /// </summary>
    private static string CsrfCookieName(string state) => "oauth-csrf-" + state;

    [HttpGet("callback")]
    [AllowAnonymous] // CSRF protected via state; no bearer token available from provider redirect
    public async Task<IActionResult> Callback(
        [FromQuery] string code,
        [FromQuery] string state,
        [FromQuery] string? error,
        [FromQuery(Name = "error_description")] string? errorDescription,
        CancellationToken ct)
    {
        // A provider-reported error ends the flow at once; its description is shown when present,
        // else the bare error code.
        if (!string.IsNullOrEmpty(error))
        {
            return Content(BuildCallbackHtml(false, errorDescription ?? error), "text/html");
        }

        if (string.IsNullOrEmpty(code) || string.IsNullOrEmpty(state))
        {
            return Content(BuildCallbackHtml(false, "Missing authorization code or state"), "text/html");
        }

        var csrfCookieName = CsrfCookieName(state);
        var csrfNonce = Request.Cookies[csrfCookieName];
        // The delete must use the same path the cookie was set with, or the browser keeps it;
        // deleting before the service call makes the nonce usable once even if the call throws.
        Response.Cookies.Delete(csrfCookieName, new CookieOptions { Path = "/api/plugins/oauth" });

        try
        {
            var result = await _credentialService.HandleCallbackAsync(code, state, csrfNonce, ct);

            // Return HTML that closes popup and sends message to opener
            return Content(BuildCallbackHtml(result.Success, result.Error), "text/html");
        }
        catch (Exception)
        {
            // Return a generic message to avoid leaking internals.
            return Content(BuildCallbackHtml(false, "An internal error occurred"), "text/html");
        }
    }

    [HttpGet("connections/{pluginName}")]
    public async Task<IActionResult> ListConnections(string pluginName, CancellationToken ct)
    {
        var userId = User.FindFirst("sub")?.Value ?? User.FindFirst(ClaimTypes.NameIdentifier)?.Value;
        if (string.IsNullOrEmpty(userId))
            return Unauthorized();

        var tenantId = User.FindFirst("tenant_id")?.Value;
        if (string.IsNullOrEmpty(tenantId))
            return Unauthorized("No tenant claim");

        var userEmail = User.FindFirst("email")?.Value
            ?? User.FindFirst(ClaimTypes.Email)?.Value
            ?? string.Empty;

        var conn = await _credentialService.GetConnectionAsync(pluginName, userId, tenantId, ct, userEmail);

        // Only the plugin name and whether credentials exist are returned.
        return Ok(new { pluginName = conn.PluginName, hasCredentials = conn.HasCredentials });
    }

    [HttpDelete("connections/{pluginName}")]
    public async Task<IActionResult> Disconnect(string pluginName, CancellationToken ct)
    {
        var userId = User.FindFirst("sub")?.Value ?? User.FindFirst(ClaimTypes.NameIdentifier)?.Value;
        if (string.IsNullOrEmpty(userId))
            return Unauthorized();

        var tenantId = User.FindFirst("tenant_id")?.Value;
        if (string.IsNullOrEmpty(tenantId))
            return Unauthorized("No tenant claim");

        var userEmail = User.FindFirst("email")?.Value
            ?? User.FindFirst(ClaimTypes.Email)?.Value
            ?? string.Empty;

        await _credentialService.DisconnectAsync(pluginName, userId, tenantId, ct, userEmail);

        // Reports success whenever the service call returns without throwing.
        return Ok(new { disconnected = true });
    }

    [HttpGet("providers")]
    public async Task<IActionResult> GetProviders(CancellationToken ct)
    {
        var installed = _credentialService.GetProviders();

        // Unlike the other endpoints, a missing tenant claim is not refused here; it just yields
        // the installed list alone.
        var tenantId = User.FindFirst("tenant_id")?.Value;
        if (_tenantStore is null || string.IsNullOrEmpty(tenantId))
        {
            return Ok(new { providers = installed });
        }

        // Case-insensitive sorted set removes duplicates and orders the names; installed "GitHub"
        // plus a tenant-configured "github" stays one entry with the first spelling.
        var names = new SortedSet<string>(installed, StringComparer.OrdinalIgnoreCase);

        foreach (var candidate in OAuthProviders.Known)
        {
            // One store lookup per known provider, awaited one after another; a non-null entry
            // means the tenant has its own configuration for it.
            var tenant = await _tenantStore
                .GetAsync(tenantId, candidate, ct)
                .ConfigureAwait(false);
            if (tenant is not null)
                names.Add(candidate);
        }

        return Ok(new { providers = names.ToArray() });
    }

    private string BuildCallbackHtml(bool success, string? errorMessage)
    {
        var status = success ? "success" : "error";
        // The error text is HTML-encoded for the heading first, and the whole message is then
        // JavaScript-string-encoded for the script literal, so it is safe in both places.
        var rawMessage = success
            ? "Account connected successfully!"
            : $"Connection failed: {System.Web.HttpUtility.HtmlEncode(errorMessage)}";
        var message = System.Web.HttpUtility.JavaScriptStringEncode(rawMessage);
        // A trailing slash is trimmed so the value matches browser origin form; postMessage
        // delivers only to an opener of that origin.
        var allowedOrigin = System.Web.HttpUtility.JavaScriptStringEncode(_options.BaseUrl.TrimEnd('/'));

        return $@"<!DOCTYPE html>
<html>
<head><title>OAuth - ValraVan</title></head>
<body>
    <h2>{(success ? "&#10003;" : "&#10007;")} {rawMessage}</h2>
    <p>This window will close automatically...</p>
    <script>
        if (window.opener) {{
            window.opener.postMessage({{
                type: 'oauth-callback',
                status: '{status}',
                message: '{message}'
            }}, '{allowedOrigin}');
        }}
        setTimeout(function() {{ window.close(); }}, 2000);
    </script>
</body>
</html>";
    }
}
