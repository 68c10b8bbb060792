using Microsoft.Extensions.Configuration;

namespace ValraVan.Hosting;

/// <summary>
/// The distributed lock choices and why a chosen one cannot work in a given configuration.
/// </summary>
public static class LockDriver
{
    public const string Capability = "Distributed locks";
    public const string Key = "DistributedLocks:Driver";
    public const string InProcess = "inprocess";
    public const string Redis = "redis";
    public const string RedisSection = "DistributedLocks:Redis";

    public static string DefaultFor(bool isStandalone) => isStandalone ? InProcess : Redis;

    /// <summary>
    /// A function naming why the chosen driver is unusable, or <c>null</c> when it is fine.
    /// </summary>
    public static Func<string, string?> WhyUnavailable(IConfiguration configuration)
    {
        ArgumentNullException.ThrowIfNull(configuration);

        return chosen => chosen switch
        {
            InProcess when !WorkerColocation.AreCoLocated(configuration) =>
                "in-process locks coordinate one process, and the workers run separately in this configuration, so they would take their own copy of every lock — mutual exclusion silently gone. Either " + WorkerColocation.HowToCoLocate(configuration) + ", or choose 'redis'.",
            Redis when !configuration.GetSection(RedisSection).GetChildren().Any() =>
                "DistributedLocks:Redis is not configured, so there is no server to hold the locks. Set it, or choose 'inprocess' if this deployment is a single process.",
            _ => null,
        };
    }
}
