/*
 * Tests the local file-backed secret store registered through AddLocalSecrets over a temporary
 * directory. Covered: encryption at rest, persistence across restarts (a new container over the
 * same files), prefix rewriting, generated per-tenant keys, refusal to start when the store file
 * has vanished, and failure to decrypt under another key. TempSecrets owns the files and is
 * disposed after each test.
 */
using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.DependencyInjection;
using ValraVan.Configuration.Abstractions;
using ValraVan.Secrets.Local;

namespace ValraVan.Tests.Configuration;

public sealed class LocalSecretStoreTests : IDisposable
{
    private readonly TempSecrets _temp = new();

    public void Dispose() => _temp.Dispose();

    /// <summary>
    /// Each call builds a new container over the same temp files, standing in for a process
    /// restart; extra pairs become configuration entries.
    /// </summary>
    private ServiceProvider Start(params (string, string)[] extra)
        => new ServiceCollection().AddLocalSecrets(_temp.Config(extra)).BuildServiceProvider();

    [Fact]
    public async Task Written_secrets_are_encrypted_on_disk_and_read_back_after_restart()
    {
        using (var first = Start())
        {
            var provider = first.GetRequiredService<ISecretProvider>();
            await provider.SetSecretAsync("tenants/t1/api", "s3cret-value");
            await provider.SetSecretAsync("tenants/t1/attrs", new Dictionary<string, string> { ["k"] = "v" });
        }

        // The raw store bytes must not contain the plaintext.
        Assert.DoesNotContain("s3cret-value", Encoding.UTF8.GetString(File.ReadAllBytes(_temp.StorePath)));

        using var second = Start();
        var resolver = second.GetRequiredService<ISecretResolver>();
        var secrets = second.GetRequiredService<ISecretProvider>();
        Assert.Equal("s3cret-value", await resolver.ResolveAsync("tenants/t1/api"));
        Assert.Equal("v", (await secrets.GetSecretAsync<Dictionary<string, string>>("tenants/t1/attrs"))!["k"]);
        // A missing secret reads as null from the provider, while the resolver throws
        // KeyNotFoundException.
        Assert.Null(await secrets.GetSecretAsync<string>("tenants/t1/none"));
        await Assert.ThrowsAsync<KeyNotFoundException>(() => resolver.ResolveAsync("tenants/t1/none"));
        Assert.True(await secrets.DeleteSecretAsync("tenants/t1/api"));
        Assert.False(await secrets.ExistsAsync("tenants/t1/api"));
    }

    [Fact]
    public async Task Prefix_rewrite_moves_secrets_but_never_overwrites_an_occupied_path()
    {
        using var sp = Start();
        var secrets = sp.GetRequiredService<ISecretProvider>();
        var rewriter = sp.GetRequiredService<ISecretPathRewriter>();
        await secrets.SetSecretAsync("tenants/local/a", "1");
        await secrets.SetSecretAsync("tenants/local/b", "2");
        await secrets.SetSecretAsync("tenants/real/b", "kept");

        // Rewriting tenants/local to tenants/real moves "a", but "b" is blocked because
        // tenants/real/b already exists, so its value stays "kept".
        var result = await rewriter.RewriteAsync(["local"], "real");

        Assert.Equal(1, result.Moved);
        Assert.Equal(["tenants/local/b"], result.Blocked);
        Assert.Equal("1", await secrets.GetSecretAsync<string>("tenants/real/a"));
        Assert.Equal("kept", await secrets.GetSecretAsync<string>("tenants/real/b"));
        Assert.False(await secrets.ExistsAsync("tenants/local/a"));
    }

    [Fact]
    public async Task Generated_keys_are_made_once_per_tenant_and_kept_across_restarts()
    {
        (string, string)[] settings =
        [
            ("Standalone:Secrets:GenerateKeys:0", "db/{tenant}/kek"),
            ("Standalone:Principal:TenantId", "t1"),
        ];

        // The {tenant} placeholder is filled from the principal tenant t1, giving db/t1/kek.
        string first;
        using (var sp = Start(settings))
            first = await sp.GetRequiredService<ISecretResolver>().ResolveAsync("db/t1/kek");

        using var again = Start(settings);
        // The key decodes to 32 bytes, and the second start returns the same value, so it is not
        // regenerated.
        Assert.Equal(32, Convert.FromBase64String(first).Length);
        Assert.Equal(first, await again.GetRequiredService<ISecretResolver>().ResolveAsync("db/t1/kek"));
    }

    [Fact]
    public void Startup_refuses_when_a_created_store_has_gone_missing()
    {
        // The first start creates the store; with the file deleted, the next start throws instead
        // of creating an empty store.
        Start().Dispose();
        File.Delete(_temp.StorePath);

        Assert.Throws<InvalidOperationException>(() => Start());
    }

    [Fact]
    public async Task Store_under_another_key_fails_to_decrypt()
    {
        using (var sp = Start())
            await sp.GetRequiredService<ISecretProvider>().SetSecretAsync("a/b", "x");
        // Replaces the key file with 32 random bytes, so the store written earlier cannot be
        // decrypted.
        File.WriteAllBytes(_temp.KeyPath, RandomNumberGenerator.GetBytes(32));

        using var again = Start();
        await Assert.ThrowsAsync<CryptographicException>(() => again.GetRequiredService<ISecretResolver>().ResolveAsync("a/b"));
    }
}
