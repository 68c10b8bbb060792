using Microsoft.Extensions.Configuration;

namespace ValraVan.Hosting;

/// <summary>
/// The rate limiting choices and why a chosen one cannot work in a given configuration.
/// </summary>
public static class RateLimitDriver
{
    public const string Capability = "Rate limiting";
    public const string Key = "RateLimiting:Driver";
    public const string InProcess = "inprocess";
    public const string Redis = "redis";
    public const string RedisSection = "RateLimiting:Redis";

    public static string DefaultFor(bool isStandalone) => isStandalone ? InProcess : Redis;

    /// <summary>
    /// A function naming why the chosen driver is unusable, or <c>null</c> when it is fine.
    /// </summary>
    public static Func<string, string?> WhyUnavailable(IConfiguration configuration)
    {
        ArgumentNullException.ThrowIfNull(configuration);

        return chosen =>
        {
            // This is an ordinal comparison, unlike the messaging check, so only the exact
            // lowercase "redis" is checked for a section.
            if (chosen != Redis || configuration.GetSection(RedisSection).GetChildren().Any())
                return null;

            return "RateLimiting:Redis is not configured, so there is no server to hold the counters. Set it, or choose 'inprocess' if this deployment is a single process.";
        };
    }
}
