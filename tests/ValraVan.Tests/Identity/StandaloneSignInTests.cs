/*
 * Tests the single-principal identity mode, where every request is signed in as one configured
 * user without any token. Options come from the Standalone:Principal configuration section merged
 * with an optional callback, and the principal factory rejects blank ids. A directory service
 * stands in for the Keycloak admin client: it serves one member and keeps user attributes in the
 * local secret store, so they survive a rebuilt service provider.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using ValraVan.Identity.Abstractions;
using ValraVan.Identity.Standalone;
using ValraVan.Secrets.Local;
using ValraVan.Tests.Configuration;

namespace ValraVan.Tests.Identity;

public class StandaloneSignInTests
{
    /// <summary>
    /// Registers local secrets alongside the identity so the standalone directory can persist
    /// attributes through them.
    /// </summary>
    private static ServiceProvider Build(IConfiguration config, Action<StandalonePrincipalOptions>? configure = null)
    {
        var services = new ServiceCollection().AddLogging();
        services.AddLocalSecrets(config);
        new IdentityBuilder(services, config).UseSinglePrincipal(configure);
        return services.BuildServiceProvider();
    }

    [Fact]
    public async Task Every_request_signs_in_as_the_configured_admin_principal()
    {
        using var temp = new TempSecrets();
        // The user id is padded, one role is padded and one is blank, to check trimming and
        // filtering.
        var config = temp.Config(
            ("Standalone:Principal:UserId", " ada "),
            ("Standalone:Principal:TenantId", "acme"),
            ("Standalone:Principal:DisplayName", "  "), // blank config keeps the callback's value
            ("Standalone:Principal:Roles:0", "viewer"),
            ("Standalone:Principal:Roles:1", " admin "),
            ("Standalone:Principal:Roles:2", " "));
        // The callback's role does not survive because the configured role list replaces it. Its
        // email does survive because configuration sets none.
        using var sp = Build(config, o => { o.Roles.Add("from-callback"); o.Email = "cb@x.io"; o.DisplayName = ""; });
        var http = new DefaultHttpContext { RequestServices = sp };

        var result = await sp.GetRequiredService<IAuthenticationService>().AuthenticateAsync(http, null);

        Assert.True(result.Succeeded);
        var user = result.Principal!;
        Assert.Equal("ada", user.FindFirst("sub")!.Value);
        Assert.Equal("ada", user.Identity!.Name); // blank display name falls back to the user id
        Assert.Equal("cb@x.io", user.FindFirst(ClaimTypes.Email)!.Value);
        // Roles come out trimmed, with the blank one dropped, in sorted order.
        Assert.Equal(new[] { "admin", "viewer" }, user.FindAll(ClaimTypes.Role).Select(c => c.Value));
        Assert.True(TenantAdminPolicy.IsSatisfiedBy(user));

        var provider = sp.GetRequiredService<IIdentityProvider>();
        Assert.Equal("acme", provider.GetTenantId(user));
        Assert.Equal("ada", provider.GetUserId(user));
        Assert.Equal("valravan-standalone", provider.GetClientId(user));
        Assert.Null(provider.GetOwnerEmail(user));
        // Any token string validates to the same configured principal.
        Assert.Equal("ada", provider.GetUserId((await provider.ValidateTokenAsync("anything"))!));
    }

    [Theory]
    [InlineData("", "local")]
    [InlineData("ada", " ")]
    public void A_blank_user_or_tenant_cannot_build_a_principal(string userId, string tenantId)
    {
        var options = new StandalonePrincipalOptions { UserId = userId, TenantId = tenantId };
        Assert.Throws<ArgumentException>(() => StandalonePrincipalFactory.Create(options));
    }

    [Fact]
    public async Task The_directory_serves_one_member_and_keeps_attributes_in_the_secret_store()
    {
        using var temp = new TempSecrets();
        var config = temp.Config();
        // The first provider writes an attribute and is disposed. A second provider built from the
        // same configuration then finds it, so the value was persisted through the store and not
        // held in memory.
        using (var sp = Build(config))
        {
            var admin = sp.GetRequiredService<IKeycloakAdminClient>();
            // One object serves both the admin-client and the attribute interface.
            Assert.Same(admin, sp.GetRequiredService<IKeycloakUserAttributes>());
            await admin.SetUserAttributeAsync("local-user", "telegram_chat_id", "42");

            var member = Assert.Single(await admin.ListMembersAsync());
            Assert.Equal(("local-user", "local@localhost"), (member.Id, member.Email));
            // Any user id reports the admin role.
            Assert.Equal(new[] { "admin" }, await admin.GetUserRealmRolesAsync("someone"));
            // Creating members is not supported when there is only one principal.
            await Assert.ThrowsAsync<NotSupportedException>(() => admin.CreateMemberAsync("b@x.io", "pw", []));
        }

        using var restarted = Build(config);
        var lookup = restarted.GetRequiredService<IKeycloakUserLookup>();
        Assert.Equal("local-user", await lookup.GetUserIdByAttributeAsync("telegram_chat_id", "42"));
        Assert.Null(await lookup.GetUserIdByAttributeAsync("telegram_chat_id", "43"));
    }
}
