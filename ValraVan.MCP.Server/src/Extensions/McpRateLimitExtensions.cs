using ValraVan.MCP.Server.Middleware;
using ValraVan.Coordination;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace ValraVan.MCP.Server.Extensions;

/// <summary>
/// Extension methods for configuring MCP rate limiting.
/// Delegates to the <see cref="IRateLimiter"/> registered via extension (e.g., <c>services.AddRedisRateLimiter()</c>).
/// </summary>
public static class McpRateLimitExtensions
{
    /// <summary>
    /// Configures MCP rate limiting options.
    /// Requires an <see cref="IRateLimiter"/> to be registered via
    /// <c>services.AddRedisRateLimiter()</c> or equivalent.
    /// </summary>
    public static IServiceCollection AddMcpRateLimiting(
        this IServiceCollection services,
        Action<McpRateLimitOptions>? configureOptions = null)
    {
        // The options are built once at registration and then copied, so later changes to this
        // object are not seen.
        var options = new McpRateLimitOptions();
        configureOptions?.Invoke(options);

        // Only these five fields carry over. Configure delegates run in registration order, so a
        // later Configure call overrides them.
        services.Configure<McpRateLimitOptions>(opt =>
        {
            opt.Enabled = options.Enabled;
            opt.Window = options.Window;
            opt.UserLimit = options.UserLimit;
            opt.ClientLimit = options.ClientLimit;
            opt.IpLimit = options.IpLimit;
        });

        return services;
    }

    /// <summary>
    /// Adds MCP rate limiting with configuration binding from appsettings.
    /// </summary>
    public static IServiceCollection AddMcpRateLimiting(
        this IServiceCollection services,
        IConfiguration configuration,
        string sectionName = "RateLimiting")
    {
        var section = configuration.GetSection(sectionName);

        services.Configure<McpRateLimitOptions>(opt =>
        {
            // TryParse skips missing or malformed keys, keeping the earlier or default value
            // instead of throwing.
            if (bool.TryParse(section["Enabled"], out var enabled))
                opt.Enabled = enabled;

            // "60" gives a one-minute window.
            if (int.TryParse(section["WindowSeconds"], out var windowSeconds))
                opt.Window = TimeSpan.FromSeconds(windowSeconds);

            if (int.TryParse(section["UserLimit"], out var userLimit))
                opt.UserLimit = userLimit;

            if (int.TryParse(section["ClientLimit"], out var clientLimit))
                opt.ClientLimit = clientLimit;

            if (int.TryParse(section["IpLimit"], out var ipLimit))
                opt.IpLimit = ipLimit;
        });

        return services;
    }

    /// <summary>
    /// Uses the MCP rate limiting middleware.
    /// Requires <see cref="IRateLimiter"/> to be registered — throws at startup if missing.
    /// </summary>
    public static IApplicationBuilder UseMcpRateLimiting(this IApplicationBuilder app)
    {
        // A scope lets scoped registrations resolve for this check, so a missing limiter fails at
        // startup rather than on the first request.
        using var scope = app.ApplicationServices.CreateScope();
        var rateLimiter = scope.ServiceProvider.GetService<IRateLimiter>();
        if (rateLimiter is null)
        {
            throw new InvalidOperationException(
                "IRateLimiter is not registered. Please register a rate limiter implementation before calling UseMcpRateLimiting(). " +
                "Example: services.AddRedisRateLimiter(options => { ... })");
        }

        return app.UseMiddleware<McpRateLimitMiddleware>();
    }
}
