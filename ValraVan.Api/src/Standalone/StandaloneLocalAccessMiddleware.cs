using System.Security.Cryptography;
using System.Text;
using ValraVan.MCP.Server.Standalone;
using ValraVan.Storage.FileSystem;

namespace ValraVan.Api.Standalone;

/// <summary>
/// Gates the desktop (standalone) API when it listens on a non-loopback
/// interface. On loopback (the default) and on the desktop shell it is not
/// registered at all — the OS restricts the listener to this machine.
/// </summary>
public sealed class StandaloneLocalAccessMiddleware
{
    public const string CookieName = "gf_standalone_access";

    private readonly RequestDelegate _next;
    private readonly StandaloneMcpLoopbackAuthenticator _auth;
    private readonly ILogger<StandaloneLocalAccessMiddleware> _logger;

    // Random per process: a restart invalidates cookies, so a leaked cookie
    // dies with the process and the URL token is always the way back in.
    private readonly string _session =
        Convert.ToBase64String(RandomNumberGenerator.GetBytes(32))
            .Replace('+', '-').Replace('/', '_').TrimEnd('=');

    // Registered only when the standalone host opts into LAN mode, which is
    // also the only time this service exists — so its mere presence means
    // the process is anonymous and /blobs must be gated.
    private readonly bool _localBlobs;

    public StandaloneLocalAccessMiddleware(
        RequestDelegate next,
        StandaloneMcpLoopbackAuthenticator auth,
        ILogger<StandaloneLocalAccessMiddleware> logger,
        FileSystemBlobStore? localBlobs = null)
    {
        _next = next;
        _auth = auth;
        _logger = logger;
        // Only the presence of the blob store matters; it is never used beyond this flag.
        _localBlobs = localBlobs is not null;
    }

    private static readonly HashSet<string> LoopbackHosts = new(StringComparer.OrdinalIgnoreCase)
    {
        "localhost", "127.0.0.1", "::1", "[::1]",
    };

    public async Task InvokeAsync(HttpContext context)
    {
        var path = context.Request.Path;

        // Liveness/readiness stay reachable for orchestration probes, the
        // MCP surface carries its own fail-closed no-principal gate, and the
        // anonymous tenant info (ids and public URLs only) is read before sign-in.
        if (path.StartsWithSegments("/health/live")
            || path.StartsWithSegments("/health/ready")
            || path.StartsWithSegments("/mcp")
            || path.StartsWithSegments("/api/tenant/info"))
        {
            await _next(context);
            return;
        }

        // Attachment files, gated exactly like MCP. On a listener that can
        // reach only this machine this service is not registered at all —
        // the OS restricts the interface — so it stays off by default.
        if (_localBlobs && path.StartsWithSegments("/blobs"))
        {
            await _next(context);
            return;
        }

        // Inbound app-to-app calls (source stores, Trigger Hub) authenticate
        // with their own per-source credentials and the endpoints fail closed
        // without a trusted source, so they must bypass the browser gate —
        // they can never carry the cookie or bearer token this gate checks.
        if (path.StartsWithSegments("/api/webhook")
            || path.StartsWithSegments("/internal/webhooks"))
        {
            await _next(context);
            return;
        }

        // IdP redirect-back — see StandaloneBuilder.IsOAuthCallback.
        if (path.StartsWithSegments("/api/plugins/oauth/callback"))
        {
            await _next(context);
            return;
        }

        // CSRF (CWE-352): a state-changing request must carry the session
        // cookie, and a browser will attach that cookie to ANY site that
        // POSTs here. Origin and Sec-Fetch-Site are browser-forbidden so a
        // hostile page cannot spoof them. The other embedded apps behind this
        // gate already send both headers on every mutation.
        if (!IsSafeMethod(context.Request.Method) && !IsSameOriginRequest(context.Request))
        {
            await RejectCrossSiteAsync(context);
            return;
        }

        // Browser: session cookie.
        if (context.Request.Cookies.TryGetValue(CookieName, out var cookie)
            && FixedEquals(cookie, _session))
        {
            await _next(context);
            return;
        }

        // Tools: the loopback bearer token.
        var bearer = StandaloneMcpLoopbackAuthenticator.ParseBearer(context.Request.Headers.Authorization.ToString());
        if (_auth.Validate(bearer))
        {
            await _next(context);
            return;
        }

        // Browser bootstrap: token in the query string → cookie → clean URL.
        if (context.Request.Query.TryGetValue("token", out var queryToken)
            && _auth.Validate(queryToken.ToString()))
        {
            // Strict SameSite keeps the browser from sending the cookie on cross-site requests;
            // Secure follows the scheme so plain-HTTP LAN access still works.
            context.Response.Cookies.Append(CookieName, _session, new CookieOptions
            {
                HttpOnly = true,
                SameSite = SameSiteMode.Strict,
                Secure = context.Request.IsHttps,
                Path = "/",
            });
            // Every other query value is kept, repeated keys included, so the redirect only drops
            // the token.
            var remaining = Microsoft.AspNetCore.Http.QueryString.Create(
                context.Request.Query.Where(kv => kv.Key != "token")
                    .SelectMany(kv => kv.Value.Select(v => new KeyValuePair<string, string?>(kv.Key, v))));
            // A temporary redirect, so browsers do not cache a URL that once carried the token.
            context.Response.Redirect(path + remaining, permanent: false);
            return;
        }

        _logger.LogWarning(
            "Standalone access guard: rejected {Method} {Path} from {Ip} — no session cookie, bearer, or access token.",
            context.Request.Method, path, context.Connection.RemoteIpAddress);

        context.Response.StatusCode = StatusCodes.Status401Unauthorized;
        context.Response.ContentType = "text/plain; charset=utf-8";
        await context.Response.WriteAsync(
            "ValraVan standalone: access token required.\n\n" +
            "This instance authenticates every request as its single admin user, " +
            "so it does not serve unauthenticated local callers. Open the URL " +
            "printed at startup (it contains ?token=...), or read the token from " +
            "~/.valravan/mcp-token and send it as 'Authorization: Bearer <token>'.\n");
    }

    /// <summary>
    /// Methods treated as read-only skip the cross-site check; anything else counts as
    /// state-changing.
    /// </summary>
    private static bool IsSafeMethod(string method) =>
        HttpMethods.IsGet(method) || HttpMethods.IsHead(method) || HttpMethods.IsOptions(method);

    /// <summary>
    /// Sec-Fetch-Site is browser-set and cannot be forged by a page script:
    /// same-origin (the dashboard) or none (an address-bar navigation) pass,
    /// same-site and cross-site do not. When the header is absent (old or
    /// non-browser clients) fall back to requiring Origin == this host —
    /// deliberately NOT a blanket allow, because another app on this machine
    /// shares the same localhost site and would otherwise pass.
    /// </summary>
    private static bool IsSameOriginRequest(HttpRequest request)
    {
        var fetchSite = request.Headers["Sec-Fetch-Site"].ToString();
        if (!string.IsNullOrEmpty(fetchSite))
        {
            return string.Equals(fetchSite, "same-origin", StringComparison.OrdinalIgnoreCase)
                || string.Equals(fetchSite, "none", StringComparison.OrdinalIgnoreCase);
        }

        var origin = request.Headers.Origin.ToString();
        // With neither Sec-Fetch-Site nor Origin the request did not come from a browser page, so
        // it is let through to the credential checks.
        if (string.IsNullOrEmpty(origin))
        {
            return true;
        }

        // Only loopback happens here in standalone, so Host is trustworthy —
        // unlike the browser API's ForwardedHeaders-rewritten Host.
        return Uri.TryCreate(origin, UriKind.Absolute, out var originUri)
            && LoopbackHosts.Contains(originUri.Host)
            && originUri.Port == request.Host.Port;
    }

    private async Task RejectCrossSiteAsync(HttpContext context)
    {
        // More actionable than a bare 403: a user need not reload a foreign
        // tab — the dashboard is already open on this origin.
        _logger.LogWarning(
            "Standalone access guard: rejected cross-site {Method} {Path} (Origin={Origin} Sec-Fetch-Site={Site})",
            context.Request.Method, context.Request.Path,
            context.Request.Headers.Origin.ToString(),
            context.Request.Headers["Sec-Fetch-Site"].ToString());

        context.Response.StatusCode = StatusCodes.Status403Forbidden;
        context.Response.ContentType = "text/plain; charset=utf-8";
        await context.Response.WriteAsync(
            "ValraVan standalone: cross-site request refused.\n\n" +
            "This instance authenticates every request as its single admin user, so " +
            "a state-changing request must originate from the app itself. Note that " +
            "browsers treat all localhost ports as one site, so another local app " +
            "cannot be allowed to drive this one.\n");
    }

    /// <summary>
    /// Both sides are hashed first so the fixed-time compare runs on equal 32-byte inputs whatever
    /// the lengths; an empty cookie never matches.
    /// </summary>
    private static bool FixedEquals(string a, string b) =>
        !string.IsNullOrEmpty(a)
        && CryptographicOperations.FixedTimeEquals(
            SHA256.HashData(Encoding.UTF8.GetBytes(a)),
            SHA256.HashData(Encoding.UTF8.GetBytes(b)));
}
