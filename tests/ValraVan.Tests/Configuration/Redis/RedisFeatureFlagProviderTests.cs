/*
 * Tests the Redis feature-flag provider and configuration source against a live local Redis,
 * isolating each test instance under a random KeyPrefix. Flags written through the provider appear
 * under "features:" configuration keys. Stored values are read as switches, with tenant and user
 * overrides on top of the global value. Values round-trip with change notifications, and Dispose
 * deletes the keys the tests write.
 */
using Microsoft.Extensions.Configuration;
using ValraVan.Configuration.Abstractions;
using ValraVan.Configuration.Redis;
using ValraVan.Configuration.Redis.Extensions;

namespace ValraVan.Tests.Configuration.Redis;

/// <summary>Runs against a real redis-server on 127.0.0.1:6379.</summary>
public class RedisFeatureFlagProviderTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance per test, so each test gets its own random key prefix.
    /// </summary>
    private readonly RedisOptions _options = new() { ConnectionString = "127.0.0.1:6379", KeyPrefix = "t" + Guid.NewGuid().ToString("N") };
    private readonly RedisFeatureFlagProvider _flags;

    public RedisFeatureFlagProviderTests() => _flags = new RedisFeatureFlagProvider(_options);

    private sealed record Context(string? TenantId, string? UserId) : IFeatureContext;

    [Fact]
    public async Task Flags_set_in_the_store_are_read_through_configuration()
    {
        var configuration = new ConfigurationBuilder().AddRedis(o =>
        {
            o.ConnectionString = _options.ConnectionString;
            o.KeyPrefix = _options.KeyPrefix;
        }).Build();

        // An unset flag reads as "false" through configuration, not null; keys outside "features:"
        // are null.
        Assert.Equal("false", configuration["features:beta"]);
        await _flags.SetValueAsync("beta", "true");
        Assert.Equal("true", configuration["features:beta"]);
        Assert.Null(configuration["plain:beta"]);
    }

    /// <summary>
    /// Only a case-insensitive "true" or JSON whose enabled is boolean true switches on; a missing
    /// value, "False", a non-boolean enabled or garbage stays off.
    /// </summary>
    [Theory]
    [InlineData(null, false)]
    [InlineData("true", true)]
    [InlineData("False", false)]
    [InlineData("{\"enabled\":true}", true)]
    [InlineData("{\"enabled\":\"yes\"}", false)]
    [InlineData("garbage", false)]
    public async Task Stored_forms_are_read_as_a_switch(string? stored, bool expected)
    {
        if (stored is not null) await _flags.SetValueAsync("f", stored);

        Assert.Equal(expected, await _flags.IsEnabledAsync("f"));
    }

    /// <summary>
    /// t1's tenant override false beats user u1's true; t2 has no override, so the user override
    /// applies; with neither, the global false holds.
    /// </summary>
    [Theory]
    [InlineData("t1", "u1", false)]
    [InlineData("t2", "u1", true)]
    [InlineData("t2", "u2", true)]
    [InlineData(null, "u2", true)]
    [InlineData(null, null, false)]
    public async Task Tenant_override_wins_over_user_override_over_global(string? tenant, string? user, bool expected)
    {
        await _flags.SetValueAsync("f", "false");
        await _flags.SetValueAsync("tenant:t1:f", "false");
        await _flags.SetValueAsync("user:u1:f", "true");
        await _flags.SetValueAsync("user:u2:f", "true");

        Assert.Equal(expected, await _flags.IsEnabledAsync("f", new Context(tenant, user)));
    }

    [Fact]
    public async Task Values_round_trip_and_changes_reach_subscribers()
    {
        var seen = new List<(string, object?)>();
        // Records each change as key and value; the subscription is disposed at the end of the
        // test.
        using var _ = _flags.Subscribe("limits", (k, v) => seen.Add((k, v)));
        var limits = new Dictionary<string, int> { ["max"] = 5 };

        await _flags.SetValueAsync("limits", limits);
        var read = await _flags.GetValueAsync<Dictionary<string, int>>("limits");
        Assert.True(await _flags.DeleteAsync("limits"));

        Assert.Equal(5, read!["max"]);
        // A set notifies with the value and a delete notifies with null.
        Assert.Equal([("limits", (object?)limits), ("limits", null)], seen);
        // After the delete, the given default is returned as that same object.
        Assert.Same(limits, await _flags.GetValueAsync("limits", limits));
    }

    /// <summary>
    /// Deletes the flag keys the other tests write; "limits" is already removed by its own test.
    /// </summary>
    public void Dispose()
    {
        foreach (var key in new[] { "f", "tenant:t1:f", "user:u1:f", "user:u2:f", "beta" })
            _flags.DeleteAsync(key).GetAwaiter().GetResult();
        _flags.Dispose();
    }
}
