/*
 * Tests how secure configuration values written as "vault:" references become secrets. One test
 * wires a real host with the local secret store and the ValraVan configuration. The others build a
 * LocalSecretProvider directly over a temporary store and call the configuration objects' own
 * connection-string builders. Each test instance owns one TempSecrets folder, which Dispose
 * removes, so stored secrets do not carry over between tests.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using ValraVan.Configuration;
using ValraVan.Configuration.Abstractions;
using ValraVan.Secrets.Local;

namespace ValraVan.Tests.Configuration;

public sealed class SecureValueResolutionTests : IDisposable
{
    private readonly TempSecrets _temp = new();

    public void Dispose() => _temp.Dispose();

    private ISecretProvider NewProvider()
    {
        var services = new ServiceCollection();
        // The registered services are thrown away and only the store handed back through the out
        // parameter is kept, so a provider can be built without a host.
        services.AddLocalSecrets(_temp.Config(), out var store);
        return new LocalSecretProvider(store);
    }

    [Fact]
    public async Task Reference_resolves_through_the_registered_secret_provider()
    {
        // Default sources are disabled, so configuration holds only the temporary store paths
        // added next.
        var builder = Host.CreateApplicationBuilder(new HostApplicationBuilderSettings { DisableDefaults = true });
        builder.Configuration.AddConfiguration(_temp.Config());
        builder.Services.AddLocalSecrets(builder.Configuration);
        builder.AddValraVanConfiguration();
        using var host = builder.Build();

        await host.Services.GetRequiredService<ISecretProvider>().SetSecretAsync("secrets/database/password", "s3cret");
        var resolver = host.Services.GetRequiredService<ISecureValueResolver>();

        // The default Password is the reference "vault:secrets/database/password". The resolver
        // looks up the path after the prefix, which holds the secret stored just above.
        Assert.Equal("s3cret", await resolver.ResolveAsync(new DatabaseConfiguration().Password));
        // A reference to a path with no stored secret surfaces as a ConfigurationException.
        await Assert.ThrowsAsync<ConfigurationException>(() => resolver.ResolveAsync(new SecureValue<string>("vault:secrets/missing")));
    }

    [Fact]
    public async Task Resolver_without_a_secret_provider_fails_on_use()
    {
        // A null provider is accepted here; the failure only comes when a reference is resolved.
        var resolver = new SecureValueResolver(null);

        await Assert.ThrowsAsync<InvalidOperationException>(() => resolver.ResolveAsync(new SecureValue<string>("vault:a/b")));
    }

    [Fact]
    public async Task Database_connection_string_uses_resolved_password_unless_given_outright()
    {
        var secrets = NewProvider();
        await secrets.SetSecretAsync("secrets/database/password", "pw");
        var database = new DatabaseConfiguration();

        // With no ConnectionString set, the string is built from the defaults, and the resolved
        // secret "pw" becomes its Password part.
        Assert.Equal("Host=localhost;Port=5432;Database=ValraVan;Username=ValraVan_user;Password=pw",
            await database.BuildConnectionStringAsync(secrets));

        // A plain value with no "vault:" prefix is returned as given, with no Password part added.
        database.ConnectionString = new SecureValue<string>("Host=db;Database=x");
        Assert.Equal("Host=db;Database=x", await database.BuildConnectionStringAsync(secrets));
    }

    [Fact]
    public async Task Database_connection_string_given_as_a_reference_is_read_through_the_secret_provider()
    {
        var secrets = NewProvider();
        await secrets.SetSecretAsync("secrets/database/connection", "Host=db;Database=x");
        var database = new DatabaseConfiguration { ConnectionString = new SecureValue<string>("vault:secrets/database/connection") };

        Assert.Equal("Host=db;Database=x", await database.BuildConnectionStringAsync(secrets));
    }

    /// <summary>
    /// The rows show the order: ",ssl=true" only when UseSsl is set, then ",password=" with the
    /// secret resolved from path "redis/password", and nothing for a null Password.
    /// </summary>
    [Theory]
    [InlineData(false, null, "localhost:6379,database=0,connectTimeout=5000")]
    [InlineData(true, null, "localhost:6379,database=0,connectTimeout=5000,ssl=true")]
    [InlineData(true, "vault:redis/password", "localhost:6379,database=0,connectTimeout=5000,ssl=true,password=rpw")]
    public async Task Redis_connection_string_appends_ssl_then_password(bool useSsl, string? password, string expected)
    {
        var secrets = NewProvider();
        await secrets.SetSecretAsync("redis/password", "rpw");
        var redis = new RedisConfiguration
        {
            UseSsl = useSsl,
            Password = password is null ? null : new SecureValue<string>(password),
        };

        Assert.Equal(expected, await redis.GetConnectionStringAsync(secrets));
    }

    [Fact]
    public void Settings_serialize_secure_values_as_their_reference()
    {
        // No provider takes part: the JSON keeps the reference text rather than a secret, and
        // reading it back restores the path.
        var json = System.Text.Json.JsonSerializer.Serialize(new DatabaseConfiguration());
        var back = System.Text.Json.JsonSerializer.Deserialize<DatabaseConfiguration>(json)!;

        Assert.Contains("\"vault:secrets/database/password\"", json);
        Assert.Equal("secrets/database/password", back.Password.Path);
    }
}
