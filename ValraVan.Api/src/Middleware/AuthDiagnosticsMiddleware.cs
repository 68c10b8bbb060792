namespace ValraVan.Api.Middleware;

/// <summary>
/// Temporary diagnostic middleware to help debug JWT authentication issues.
/// Logs whether the Authorization header is present and the authentication result.
///
/// Security: Only runs in Development environment to prevent exposure of
/// authentication details in production logs. Logs the post-authentication user name
/// instead of token claims to avoid verbose claim exposure.
/// </summary>
public class AuthDiagnosticsMiddleware
{
    private readonly RequestDelegate _next;
    private readonly ILogger<AuthDiagnosticsMiddleware> _logger;
    private readonly IWebHostEnvironment _environment;

    public AuthDiagnosticsMiddleware(RequestDelegate next, ILogger<AuthDiagnosticsMiddleware> logger, IWebHostEnvironment environment)
    {
        _next = next;
        _logger = logger;
        _environment = environment;
    }

    public async Task InvokeAsync(HttpContext context)
    {
        // Outside Development the middleware adds no logging and only passes the request on.
        if (_environment.IsDevelopment())
        {
            var path = context.Request.Path.Value;
            var hasAuth = context.Request.Headers.ContainsKey("Authorization");

            _logger.LogDebug("AuthDiag BEFORE: Path={Path}, Method={Method}, HasAuth={HasAuth}",
                path, context.Request.Method, hasAuth);

            // Authentication runs inside _next, so User is read only after the call; reading it
            // before would always show the pre-authentication state.
            await _next(context);

            var isAuthenticated = context.User?.Identity?.IsAuthenticated ?? false;
            // Only the name is logged, never the header value or claims. "(none)" covers both an
            // anonymous user and an identity without a name.
            var user = context.User?.Identity?.Name ?? "(none)";

            _logger.LogDebug("AuthDiag AFTER: Path={Path}, Status={Status}, IsAuthenticated={IsAuth}, User={User}",
                path, context.Response.StatusCode, isAuthenticated, user);
        }
        else
        {
            await _next(context);
        }
    }
}

public static class AuthDiagnosticsMiddlewareExtensions
{
    public static IApplicationBuilder UseAuthDiagnostics(this IApplicationBuilder app)
    {
        return app.UseMiddleware<AuthDiagnosticsMiddleware>();
    }
}
