/*
 * Tests VaultSecretStore over a secret provider, the VaultSharp provider against a local HTTP
 * server, and VaultConfigurationStore on top of the secret store. A wrapper around local encrypted
 * secrets can be switched down so every call throws, which shows the secret store serving the last
 * value it knew. The configuration store keeps a plugin's settings for one scope in a single
 * secret and removes that secret once its last key is deleted.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging.Abstractions;
using ValraVan.Application.Abstractions.MultiTenant;
using Microsoft.Extensions.Options;
using ValraVan.Configuration.Abstractions;
using ValraVan.Configuration.Vault;
using ValraVan.Infrastructure.MultiTenant;
using ValraVan.Infrastructure.Secrets;
using ValraVan.Secrets.Local;
using ValraVan.StandIns;

namespace ValraVan.Tests.Infrastructure.Secrets;

/// <summary>035's secret store over a secret provider, and the plugin-settings store built on it.</summary>
public sealed class VaultStoresTests
{
    /// <summary>The local provider, with a switch that makes every call fail as an unreachable vault would.</summary>
    private sealed class Vault : ISecretProvider
    {
        /// <summary>
        /// Each wrapper writes to its own temp file, so tests do not share secrets.
        /// </summary>
        private readonly LocalSecretProvider _inner = new(new LocalSecretStore(
            new LocalSecretOptions { FilePath = Path.Combine(Path.GetTempPath(), $"vv-sec-{Guid.NewGuid():N}.json") },
            new AesGcmSecretProtector(new byte[32])));
        public bool Down;
        /// <summary>
        /// While Down is set, every call throws HttpRequestException before reaching the inner
        /// provider. The throw happens synchronously from the method, not as a faulted task.
        /// </summary>
        private T Up<T>(Func<T> call) => Down ? throw new HttpRequestException("vault down") : call();
        public Task<T?> GetSecretAsync<T>(string path, CancellationToken ct = default) where T : class => Up(() => _inner.GetSecretAsync<T>(path, ct));
        public Task SetSecretAsync<T>(string path, T value, CancellationToken ct = default) where T : class => Up(() => _inner.SetSecretAsync(path, value, ct));
        public Task<bool> DeleteSecretAsync(string path, CancellationToken ct = default) => Up(() => _inner.DeleteSecretAsync(path, ct));
        public Task<bool> ExistsAsync(string path, CancellationToken ct = default) => Up(() => _inner.ExistsAsync(path, ct));
    }

    private sealed class Workspace : IWorkspaceTenant
    {
        public string? TenantId => "t1";
    }

    [Fact]
    public async Task A_secret_round_trips_and_its_last_value_is_served_while_the_vault_is_down()
    {
        var vault = new Vault();
        // With a zero cache lifetime no cached value counts as fresh, yet the written value is
        // still served below once the provider fails.
        var store = new VaultSecretStore(vault, NullLogger<VaultSecretStore>.Instance, cacheTtl: TimeSpan.Zero);

        await store.WriteAsync("tenants/t1/users/u1/github", "tok-1");
        // A second store with default settings reads through the shared provider, showing the
        // write reached the provider and not just the first store's cache.
        Assert.Equal("tok-1", await new VaultSecretStore(vault, NullLogger<VaultSecretStore>.Instance).ReadAsync("tenants/t1/users/u1/github"));

        vault.Down = true;
        // The provider now throws, and this store still returns tok-1, which it held since the
        // write.
        Assert.Equal("tok-1", await store.ReadAsync("tenants/t1/users/u1/github"));
        // A path this store never read or wrote has no held value, so the failure yields null
        // rather than an exception.
        Assert.Null(await store.ReadAsync("tenants/t1/users/u1/never-read"));
    }

    [Fact]
    public async Task The_workspace_id_minted_into_Vault_is_read_back_at_the_next_start()
    {
        // Starts a local server and returns its URL for the Vault options; the server is disposed
        // when the test ends.
        var (standIns, url) = await StandInServer.StartAsync();
        await using var _ = standIns;
        var options = new VaultOptions { Address = url, Token = "root", RequireHttps = false };
        // Each call builds a new provider and tenant, so equal results show the first start wrote
        // the minted id to Vault and the second read it back.
        string Start() => new JoinedWorkspaceTenant(
            new VaultSharpSecretProvider(VaultClientFactory.Create(options), Options.Create(options), NullLogger<VaultSharpSecretProvider>.Instance),
            new ConfigurationBuilder().Build(), NullLogger<JoinedWorkspaceTenant>.Instance).TenantId;

        Assert.Equal(Start(), Start());
    }

    private sealed record Credentials(string User, int Port, bool Tls);

    [Fact]
    public async Task A_secret_with_number_and_boolean_fields_reads_back_from_Vault()
    {
        var (standIns, url) = await StandInServer.StartAsync();
        await using var _ = standIns;
        var options = new VaultOptions { Address = url, Token = "root", RequireHttps = false };
        var vault = new VaultSharpSecretProvider(VaultClientFactory.Create(options), Options.Create(options), NullLogger<VaultSharpSecretProvider>.Instance);

        // Record equality compares each field, so the string, integer and boolean must all survive
        // the round trip with their types.
        await vault.SetSecretAsync("db/main", new Credentials("app", 5432, true));

        Assert.Equal(new Credentials("app", 5432, true), await vault.GetSecretAsync<Credentials>("db/main"));
    }

    [Fact]
    public async Task Plugin_settings_share_one_bag_per_scope_and_an_emptied_bag_is_removed()
    {
        var vault = new Vault();
        var secrets = new VaultSecretStore(vault, NullLogger<VaultSecretStore>.Instance);
        // Settings are stored through the secret store under the workspace tenant t1.
        var config = new VaultConfigurationStore(secrets, new ConfigurationBuilder().Build(), new Workspace());

        // Both tenant:generic keys share one secret at
        // tenants/t1/plugins/branding/_settings/tenant, while the user:u1 key goes to a different
        // scope.
        await config.SetAsync("plugin:config:branding:tenant:generic:PrimaryColor", "red");
        await config.SetAsync("plugin:config:branding:tenant:generic:Width", 5);
        await config.SetAsync("plugin:config:branding:user:u1:Theme", "dark");

        // Width was stored as the integer 5 and reads back through the default value's type.
        Assert.Equal(5, await config.GetAsync("plugin:config:branding:tenant:generic:Width", 0));
        Assert.Equal("dark", await config.GetAsync<string>("plugin:config:branding:user:u1:Theme"));
        // User u2 has no bag, so the read returns null.
        Assert.Null(await config.GetAsync<string>("plugin:config:branding:user:u2:Theme"));
        Assert.Equal(
            ["plugin:config:branding:tenant:generic:PrimaryColor", "plugin:config:branding:tenant:generic:Width"],
            (await config.ListKeysAsync("plugin:config:branding:tenant:generic:")).Order());
        // Inside the bag, the PrimaryColor setting appears as a quoted JSON property name, matched
        // ignoring case.
        Assert.Contains("\"primaryColor\"", (await secrets.ReadAsync("tenants/t1/plugins/branding/_settings/tenant"))!, StringComparison.OrdinalIgnoreCase);

        Assert.True(await config.DeleteAsync("plugin:config:branding:tenant:generic:PrimaryColor"));
        Assert.True(await config.DeleteAsync("plugin:config:branding:tenant:generic:Width"));
        // Width is already deleted, so a second delete returns false.
        Assert.False(await config.DeleteAsync("plugin:config:branding:tenant:generic:Width"));
        // After the last key was deleted, the bag secret itself is gone.
        Assert.False(await vault.ExistsAsync("tenants/t1/plugins/branding/_settings/tenant"));
    }
}
