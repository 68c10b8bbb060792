/*
 * Checks the standalone host's bootstrap helpers. The Redis and Postgres password steps generate a
 * password once, keep it in an encrypted local secret store and write it into the configured
 * connection strings. Other tests cover the Redis endpoint parser and the rewrite of local trust
 * rules in Postgres host-based authentication lines. Each test instance gets its own temp
 * directory and random 32-byte key, so every provider made by Secrets() in one test reads and
 * writes the same file. Dispose deletes that directory.
 */
using System.Security.Cryptography;
using Microsoft.Extensions.Configuration;
using ValraVan.Hosting.Standalone;
using ValraVan.Secrets.Local;

namespace ValraVan.Tests.Hosting;

public sealed class StandaloneBootstrapTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("vv-standalone-").FullName;
    private readonly byte[] _key = RandomNumberGenerator.GetBytes(32);

    /// <summary>
    /// Each call builds a new provider over the same file and key. This acts as a process restart
    /// against the same encrypted store.
    /// </summary>
    private LocalSecretProvider Secrets() => new(new LocalSecretStore(
        new LocalSecretOptions { FilePath = Path.Combine(_dir, "secrets.enc") }, new AesGcmSecretProtector(_key)));

    /// <summary>
    /// Seeds a stale Redis password, a second Redis key that points elsewhere, and a Postgres
    /// string with no password. The assertions can then see which parts Apply replaces and which it
    /// keeps.
    /// </summary>
    private static ConfigurationManager Config()
    {
        var config = new ConfigurationManager();
        config.AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["ConnectionStrings:Redis"] = "127.0.0.1:6390,ssl=false,password=stale",
            ["RateLimiting:Redis:ConnectionString"] = "elsewhere:1,abortConnect=false",
            ["ConnectionStrings:Postgres"] = "Host=127.0.0.1;Port=5433;Database=valravan;Username=valravan",
        });
        return config;
    }

    [Fact]
    public void Generated_passwords_are_stored_once_and_injected_into_every_connection()
    {
        var first = Config();
        var redisPassword = StandaloneRedisPassword.Apply(first, Secrets());
        var pgPassword = StandalonePostgresPassword.Apply(first, Secrets());

        // The test expects a 43-character password.
        Assert.Equal(43, redisPassword.Length);
        Assert.Equal("127.0.0.1:6390,ssl=false,password=" + redisPassword, first.GetConnectionString("Redis"));
        // Every cache key is pointed at the managed endpoint; keys that were absent stay absent.
        Assert.Equal("127.0.0.1:6390,abortConnect=false,password=" + redisPassword, first["RateLimiting:Redis:ConnectionString"]);
        Assert.Null(first["DistributedLocks:Redis:ConnectionString"]);
        Assert.Equal(redisPassword, first["Standalone:Redis:RequirePass"]);
        Assert.Contains("Password=" + pgPassword, first.GetConnectionString("Postgres"));

        // A second start (fresh configuration, same encrypted store) reuses what the first generated.
        var second = Config();
        Assert.Equal(redisPassword, StandaloneRedisPassword.Apply(second, Secrets()));
        Assert.Equal(pgPassword, StandalonePostgresPassword.Apply(second, Secrets()));
    }

    [Theory]
    [InlineData(null, "127.0.0.1", 6379)]
    [InlineData("password=x,cache:6380", "cache", 6380)]
    [InlineData("[::1]:6381,ssl=true", "[::1]", 6381)]
    [InlineData("cache", "cache", 6379)]
    public void Redis_endpoint_is_the_first_segment_without_equals(string? connection, string host, int port)
        => Assert.Equal((host, port), StandaloneRedisSupervisor.ParseEndpoint(connection));

    [Fact]
    public void Local_trust_rules_are_hardened_and_others_left_alone()
    {
        // The first line is commented out and the third already uses scram-sha-256, so only the
        // second line should change. The spacing between its columns is kept.
        string[] hba = ["# local all all trust", "local   all all trust", "host all all 127.0.0.1/32 scram-sha-256"];
        Assert.True(StandalonePostgresSupervisor.TryHardenLocalRules(hba, out var hardened));
        Assert.Equal(["# local all all trust", "local   all all scram-sha-256", hba[2]], hardened);
        // Running the hardening again on its own output reports false, so a second pass changes
        // nothing.
        Assert.False(StandalonePostgresSupervisor.TryHardenLocalRules(hardened, out _));
    }

    public void Dispose() => Directory.Delete(_dir, recursive: true);
}
