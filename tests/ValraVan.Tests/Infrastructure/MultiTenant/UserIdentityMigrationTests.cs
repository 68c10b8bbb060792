/*
 * Runs UserIdentityMigration against a local secrets file that holds a user's attribute map, with
 * the configured user id me and a joined account id acct. It checks what happens when renaming an
 * attribute key from the old id to the account id clashes with a key already there.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using ValraVan.Application.Abstractions.MultiTenant;
using ValraVan.Infrastructure.MultiTenant;
using ValraVan.Secrets.Local;

namespace ValraVan.Tests.Infrastructure.MultiTenant;

/// <summary>The instance's re-filing of its user under the joined account's id.</summary>
public sealed class UserIdentityMigrationTests : IDisposable
{
    /// <summary>
    /// Removed in Dispose after each test.
    /// </summary>
    private readonly string _secrets = Path.Combine(Path.GetTempPath(), $"vv-uim-{Guid.NewGuid():N}.json");

    public void Dispose() => File.Delete(_secrets);

    private sealed class Workspace : IWorkspaceTenant
    {
        public string? TenantId => "acme";
    }

    private sealed class Account : IJoinedAccount
    {
        public string? Name => null;
        public string? Email => null;
        public string? AccountId => "acct";
    }

    [Fact]
    public async Task An_attribute_already_under_the_account_id_keeps_its_value_over_the_renamed_one()
    {
        var secrets = new LocalSecretProvider(new LocalSecretStore(
            new LocalSecretOptions { FilePath = _secrets },
            new AesGcmSecretProtector(new byte[32])));
        await secrets.SetSecretAsync("standalone/users/acct/attributes", new Dictionary<string, string>
        {
            ["me\u001Ftheme"] = "old",
            ["acct\u001Ftheme"] = "accepted",
        });
        // The old user id comes from Standalone:Principal:UserId.
        var configuration = new ConfigurationBuilder()
            .AddInMemoryCollection(new Dictionary<string, string?> { ["Standalone:Principal:UserId"] = "me" })
            .Build();

        // An empty service provider supplies the scope factory; nothing else is registered.
        await new UserIdentityMigration(new ServiceCollection().BuildServiceProvider().GetRequiredService<IServiceScopeFactory>(),
            new Workspace(), new Account(), configuration, NullLogger<UserIdentityMigration>.Instance, secrets)
            .StartAsync(CancellationToken.None);

        // The me entry is gone, and the value already under acct wins over the renamed old one.
        Assert.Equal(
            new Dictionary<string, string> { ["acct\u001Ftheme"] = "accepted" },
            await secrets.GetSecretAsync<Dictionary<string, string>>("standalone/users/acct/attributes"));
    }
}
