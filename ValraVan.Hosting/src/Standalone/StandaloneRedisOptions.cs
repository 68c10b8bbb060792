/*
 * Settings for a managed Redis. The data directory defaults to "redisdata" under
 * StandalonePostgresOptions.DefaultHome, and startup waits 30 seconds.
 */
namespace ValraVan.Hosting.Standalone;

public sealed class StandaloneRedisOptions
{
    public bool Managed { get; set; }
    public string DataDir { get; set; } = Path.Combine(StandalonePostgresOptions.DefaultHome, "redisdata");
    public int StartupTimeoutSeconds { get; set; } = 30;
    public string? RequirePass { get; set; }
}
