using System.Text.RegularExpressions;

namespace ValraVan.Api.Middleware;

/// <summary>
/// Adds security headers to all HTTP responses
/// Protects against common attacks like clickjacking, XSS, and information disclosure
/// </summary>
public class SecurityHeadersMiddleware
{
    private readonly RequestDelegate _next;

    public SecurityHeadersMiddleware(RequestDelegate next)
    {
        _next = next;
    }

    public async Task InvokeAsync(HttpContext context)
    {
        // Headers can no longer change once the body starts, so they are set in OnStarting.
        // Setting them after _next could fail or be ignored. Because this runs after the rest of
        // the pipeline, these values overwrite any that later middleware set for the same headers.
        context.Response.OnStarting(() =>
        {
            var headers = context.Response.Headers;

            // Prevent MIME-sniffing attacks
            headers["X-Content-Type-Options"] = "nosniff";

            // Prevent clickjacking attacks
            headers["X-Frame-Options"] = "DENY";

            // Enable XSS protection in older browsers
            headers["X-XSS-Protection"] = "1; mode=block";

            // Control referrer information
            headers["Referrer-Policy"] = "strict-origin-when-cross-origin";

            // Content Security Policy - restrictive policy for API
            // The media-library `<img>`/face thumbnail is served from the
            // media host (`media.<host>`). The Connect UI runs on the valravan
            // host but its face thumbnails point to mediaUrl → media.<host>, so
            // img-src (and connect-src for fetches) must allow it, else the
            // browser blocks the image. Only added when the host is a safe
            // hostname (hostname chars, no quote/semicolon injection into this header).
            headers["Content-Security-Policy"] = BuildContentSecurityPolicy(context.Request.Host.Host);

            // Prevent caching of sensitive API responses
            if (context.Request.Path.StartsWithSegments("/api"))
            {
                // This applies only to the /api path segment: "/api" and "/api/x" match, but
                // "/apix" does not.
                headers["Cache-Control"] = "no-store, no-cache, must-revalidate";
                headers["Pragma"] = "no-cache";
            }

            // Remove server identification headers
            headers.Remove("Server");
            headers.Remove("X-Powered-By");

            // Permissions Policy (formerly Feature Policy) - restrict browser features
            headers["Permissions-Policy"] = "accelerometer=(), camera=(), geolocation=(), gyroscope=(), magnetometer=(), microphone=(), payment=(), usb=()";

            // Enable HSTS in production (when HTTPS)
            if (context.Request.IsHttps)
            {
                // The max-age of 31536000 seconds is 365 days. The header is sent only on HTTPS
                // requests, since browsers ignore it over plain HTTP.
                headers["Strict-Transport-Security"] = "max-age=31536000; includeSubDomains";
            }

            return Task.CompletedTask;
        });

        await _next(context);
    }

    // Builds the CSP. img-src/connect-src get `https://media.<host>`
    // appended ONLY for a safe hostname (letters/digits/dot/hyphen — no quotes or
    // semicolons that could break out of the CSP value). Internal so it can be
    // unit-tested for correctness and injection-safety.
    internal static string BuildContentSecurityPolicy(string? appHost)
    {
        string mediaExtra = !string.IsNullOrEmpty(appHost)
            && Regex.IsMatch(appHost, @"^[A-Za-z0-9.\-]+$")
                ? " https://media." + appHost
                : "";
        // mediaExtra is added to both img-src and connect-src so that media images and fetches
        // follow the same host rule.
        return "default-src 'self'; " +
               "style-src 'self' 'unsafe-inline' https://fonts.googleapis.com; " +
               "font-src 'self' https://fonts.gstatic.com data:; " +
               "img-src 'self' data: blob:" + mediaExtra + "; " +
               "script-src 'self' 'unsafe-inline' https://d3js.org; " +
               "connect-src 'self'" + mediaExtra + "; " +
               "frame-ancestors 'none'";
    }
}

/// <summary>
/// Extension methods for registering security headers middleware
/// </summary>
public static class SecurityHeadersMiddlewareExtensions
{
    public static IApplicationBuilder UseSecurityHeaders(this IApplicationBuilder app)
    {
        return app.UseMiddleware<SecurityHeadersMiddleware>();
    }
}

/// <summary>
/// Extension methods for registering tenant resolution middleware.
/// </summary>
public static class TenantResolutionMiddlewareExtensions
{
    public static IApplicationBuilder UseTenantResolution(this IApplicationBuilder app)
    {
        return app.UseMiddleware<TenantResolutionMiddleware>();
    }
}
