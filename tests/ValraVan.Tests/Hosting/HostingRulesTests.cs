/*
 * Tests the startup rules for hosting. These cover the bind address and local guards for each
 * profile and identity provider, and the messaging, lock and blob drivers, which report why a
 * choice cannot work in a given setup.
 */
using Microsoft.Extensions.Configuration;
using ValraVan.Hosting;

namespace ValraVan.Tests.Hosting;

public class HostingRulesTests
{
    /// <summary>
    /// A null value leaves the key without a value, so a test case can leave a setting unset.
    /// </summary>
    private static IConfiguration Config(params (string Key, string? Value)[] values) =>
        new ConfigurationBuilder().AddInMemoryCollection(values.Select(v => KeyValuePair.Create(v.Key, v.Value))).Build();

    /// <summary>
    /// Standalone defaults to loopback and keycloak defaults to any. An explicit value is trimmed
    /// and lowercased. An explicit "any" is accepted when keycloak is the provider, even under
    /// Standalone.
    /// </summary>
    [Theory]
    [InlineData("Standalone", null, null, "loopback")]
    [InlineData(null, "keycloak", null, "any")]
    [InlineData(null, "keycloak", " Loopback ", "loopback")]
    [InlineData("Standalone", "keycloak", "any", "any")]
    public void Bind_defaults_by_identity_and_normalises(string? profile, string? provider, string? bind, string expected)
    {
        var config = Config(("Hosting:Profile", profile), ("Identity:Provider", provider), ("Security:Bind", bind));
        Assert.Equal(expected, SecurityPosture.BindFor(config));
    }

    /// <summary>
    /// The three calls run in order, and the first one to throw ends the lambda. Every case must
    /// throw: "any" under Standalone without keycloak, the unknown bind "everywhere", either guard
    /// switched off under Standalone, and the non-boolean "maybe".
    /// </summary>
    [Theory]
    [InlineData("Standalone", null, "Security:Bind", "any")]
    [InlineData(null, "keycloak", "Security:Bind", "everywhere")]
    [InlineData("Standalone", null, "Security:LocalAccessGate", "false")]
    [InlineData("Standalone", null, "Security:McpLoopbackGuard", "false")]
    [InlineData(null, "keycloak", "Security:LocalAccessGate", "maybe")]
    public void Unsafe_or_unknown_posture_refuses_to_start(string? profile, string? provider, string key, string value)
    {
        var config = Config(("Hosting:Profile", profile), ("Identity:Provider", provider), (key, value));
        Assert.Throws<InvalidOperationException>(() =>
        {
            SecurityPosture.BindFor(config);
            SecurityPosture.LocalAccessGateFor(config);
            SecurityPosture.McpLoopbackGuardFor(config);
        });
    }

    [Fact]
    public void Guards_default_on_for_single_principal_and_off_for_keycloak()
    {
        // Standalone turns the local access gate on by default, and keycloak turns the MCP
        // loopback guard off.
        Assert.True(SecurityPosture.LocalAccessGateFor(Config(("Hosting:Profile", "Standalone"))));
        Assert.False(SecurityPosture.McpLoopbackGuardFor(Config(("Identity:Provider", "keycloak"))));
    }

    [Fact]
    public void Driver_catalog_names_why_a_choice_cannot_work()
    {
        var split = Config();
        var standalone = Config(("Hosting:Profile", "standalone"));

        // With no profile set, hosting is split and in-process messaging is unavailable, with a
        // reason that mentions rabbitmq. It becomes available under standalone or with
        // Workers:RunInProcess set to true.
        Assert.Contains("rabbitmq", MessagingTransport.WhyUnavailable(split)("InProcess"));
        Assert.Null(MessagingTransport.WhyUnavailable(standalone)(MessagingTransport.InProcess));
        Assert.Null(MessagingTransport.WhyUnavailable(Config(("Workers:RunInProcess", "true")))(MessagingTransport.InProcess));

        // In-process locks are refused in split hosting. Redis locks need their connection string.
        // Gfs3 blobs are refused under standalone, and filesystem blobs are refused in split
        // hosting.
        Assert.NotNull(LockDriver.WhyUnavailable(split)(LockDriver.InProcess));
        Assert.NotNull(LockDriver.WhyUnavailable(standalone)(LockDriver.Redis));
        Assert.Null(LockDriver.WhyUnavailable(Config(("DistributedLocks:Redis:ConnectionString", "r:6379")))(LockDriver.Redis));

        Assert.NotNull(BlobDriver.WhyUnavailable(standalone)(BlobDriver.Gfs3));
        Assert.NotNull(BlobDriver.WhyUnavailable(split)(BlobDriver.FileSystem));
        Assert.Null(BlobDriver.WhyUnavailable(standalone)(BlobDriver.FileSystem));

        // The defaults are in-process locks for standalone and Gfs3 blobs for split hosting.
        Assert.Equal(LockDriver.InProcess, LockDriver.DefaultFor(isStandalone: true));
        Assert.Equal(BlobDriver.Gfs3, BlobDriver.DefaultFor(isStandalone: false));
    }
}
