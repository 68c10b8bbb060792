/*
 * Gets the Redis password from the secret provider, generating and storing one when it is empty,
 * and pushes it into configuration. Each of the three Redis connection settings that has a value
 * is rebuilt so the endpoint parsed from ConnectionStrings:Redis comes first and one password
 * entry comes last. These values and Standalone:Redis:RequirePass are added as an in-memory
 * source. The async secret calls are blocked on synchronously.
 */
using System.Data.Common;
using System.Globalization;
using System.Security.Cryptography;
using ValraVan.Configuration.Abstractions;
using Microsoft.Extensions.Configuration;

namespace ValraVan.Hosting.Standalone;

public static class StandaloneRedisPassword
{
    public const string SecretPath = "standalone/redis/requirepass";

    private static readonly string[] ConnectionKeys =
        ["ConnectionStrings:Redis", "DistributedLocks:Redis:ConnectionString", "RateLimiting:Redis:ConnectionString"];

    public static string Apply(IConfigurationManager configuration, ISecretProvider secrets)
    {
        ArgumentNullException.ThrowIfNull(configuration);
        ArgumentNullException.ThrowIfNull(secrets);

        var password = secrets.GetSecretAsync<string>(SecretPath).GetAwaiter().GetResult();
        if (string.IsNullOrEmpty(password))
        {
            // 32 random bytes encode to 44 base64 characters with one "=". Swapping "+" and "/"
            // and trimming the padding leaves 43 URL-safe characters.
            password = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32))
                .Replace('+', '-').Replace('/', '_').TrimEnd('=');
            secrets.SetSecretAsync(SecretPath, password).GetAwaiter().GetResult();
        }

        var overrides = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase)
        {
            ["Standalone:Redis:RequirePass"] = password
        };

        var (host, port) = StandaloneRedisSupervisor.ParseEndpoint(
            configuration.GetConnectionString("Redis"));
        foreach (var key in ConnectionKeys)
        {
            var existing = configuration[key];
            if (string.IsNullOrWhiteSpace(existing)) continue;
            overrides[key] = AppendPassword(WithEndpoint(existing, host, port), password);
        }

        // Added after the existing sources, so these values take precedence for the same keys.
        configuration.AddInMemoryCollection(overrides);
        return password;
    }

    public static string WithEndpoint(string connectionString, string host, int port)
    {
        var segments = (connectionString ?? string.Empty)
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(part => part.Contains('=', StringComparison.Ordinal))
            .ToList();
        segments.Insert(0, host + ":" + port.ToString(CultureInfo.InvariantCulture));
        return string.Join(',', segments);
    }

    /// <summary>
    /// Removes any password= segments, ignoring case, and appends one. Example: "h:1,Password=x"
    /// becomes "h:1,password=&lt;new&gt;".
    /// </summary>
    public static string AppendPassword(string connectionString, string password)
    {
        var segments = connectionString
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(p => !p.StartsWith("password=", StringComparison.OrdinalIgnoreCase))
            .ToList();
        segments.Add("password=" + password);
        return string.Join(',', segments);
    }
}
