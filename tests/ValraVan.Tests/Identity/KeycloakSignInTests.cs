/*
 * Tests the Keycloak sign-in path. It covers the order in which options are validated and the
 * OnTokenValidated event, which merges realm roles from the token's realm_access claim with roles
 * fetched from the admin API and caches the fetched ones per user. It also covers tenant id
 * extraction from claims and UPN construction from an email. ValidateAsync takes the JwtBearer
 * options registered by the test host and calls the event directly, so no real token is parsed.
 */
using System.Net;
using System.Security.Claims;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using ValraVan.Identity.Abstractions;
using ValraVan.Identity.Keycloak;
using ValraVan.Identity.Keycloak.Infrastructure;

namespace ValraVan.Tests.Identity;

public class KeycloakSignInTests
{
    /// <summary>
    /// Settings are checked in the order Authority, Audience, AdminUser, AdminPassword, and a
    /// whitespace value counts as missing. The admin credentials may both be absent, but a password
    /// without a user, or a user without a password, fails.
    /// </summary>
    [Theory]
    [InlineData("", "api", null, null, "Authority")]
    [InlineData("https://kc/realms/a", " ", null, null, "Audience")]
    [InlineData("https://kc/realms/a", "api", null, "pw", "AdminUser")]
    [InlineData("https://kc/realms/a", "api", "root", "", "AdminPassword")]
    [InlineData("https://kc/realms/a", "api", null, null, null)]
    [InlineData("https://kc/realms/a", "api", "root", "pw", null)]
    public void Options_validation_names_the_first_missing_setting(
        string authority, string audience, string? user, string? password, string? missing)
    {
        var options = new KeycloakOptions { Authority = authority, Audience = audience, AdminUser = user, AdminPassword = password };
        var error = Record.Exception(options.Validate);
        if (missing is null) Assert.Null(error);
        else Assert.StartsWith($"Keycloak {missing} is required", Assert.IsType<InvalidOperationException>(error).Message);
    }

    /// <summary>
    /// The identity names preferred_username as its name claim and ClaimTypes.Role as its role
    /// claim, so IsInRole and FindAll see the roles the event adds. The event changes this same
    /// principal, which is then returned.
    /// </summary>
    private static async Task<ClaimsPrincipal> ValidateAsync(KeycloakTestHost kc, params Claim[] claims)
    {
        var options = kc.Services.GetRequiredService<IOptionsMonitor<JwtBearerOptions>>().Get("Bearer");
        var principal = new ClaimsPrincipal(new ClaimsIdentity(claims, "Bearer", "preferred_username", ClaimTypes.Role));
        var context = new TokenValidatedContext(
            new DefaultHttpContext { RequestServices = kc.Services },
            new AuthenticationScheme("Bearer", null, typeof(JwtBearerHandler)),
            options) { Principal = principal };
        await options.Events.OnTokenValidated(context);
        return principal;
    }

    [Fact]
    public async Task A_validated_token_gains_realm_roles_from_the_token_and_the_admin_api()
    {
        using var kc = new KeycloakTestHost();
        kc.Respond = (_, _) => (HttpStatusCode.OK, """[{"name":"admin"},{"name":"ops"}]""");
        // The token carries the roles viewer and ops. The admin API answers with admin and ops.
        Claim[] token = [new("sub", "u1"), new("realm_access", """{"roles":["viewer","ops"]}""")];

        var user = await ValidateAsync(kc, token);
        await ValidateAsync(kc, token);

        // Token roles come first, followed by admin-API roles not already present, so ops appears
        // once although both sources carry it.
        Assert.Equal(new[] { "viewer", "ops", "admin" }, user.FindAll(ClaimTypes.Role).Select(c => c.Value));
        Assert.True(TenantAdminPolicy.IsSatisfiedBy(user));
        var call = Assert.Single(kc.AdminCalls); // the second sign-in is served from the cache
        Assert.Equal($"{KeycloakTestHost.Base}/admin/realms/acme/users/u1/role-mappings/realm/composite", call.Url);
    }

    [Fact]
    public async Task An_admin_api_failure_keeps_the_token_roles_and_is_retried_next_time()
    {
        using var kc = new KeycloakTestHost();
        // Every admin call is refused with 403, so only roles from the token can be present.
        kc.Respond = (_, _) => (HttpStatusCode.Forbidden, "");

        var user = await ValidateAsync(kc, new Claim("sub", "u1"), new Claim("realm_access", """{"roles":["admin"]}"""));
        await ValidateAsync(kc, new Claim("sub", "u1"));

        Assert.True(user.IsInRole("admin"));
        // The token's admin role alone satisfies IsInRole but not the tenant admin policy when the
        // admin API could not supply roles.
        Assert.False(TenantAdminPolicy.IsSatisfiedBy(user));
        // Two admin calls show that the failed lookup was not cached.
        Assert.Equal(2, kc.AdminCalls.Count);
    }

    /// <summary>
    /// Both tenant_id and tenant claim types are read. A value containing a path such as
    /// "acme/../x", or an empty value, yields null.
    /// </summary>
    [Theory]
    [InlineData("tenant_id", "acme", "acme")]
    [InlineData("tenant", "acme-2", "acme-2")]
    [InlineData("tenant_id", "acme/../x", null)]
    [InlineData("tenant_id", "", null)]
    public void The_tenant_claim_is_read_only_when_it_is_a_safe_value(string type, string value, string? expected)
    {
        var user = new ClaimsPrincipal(new ClaimsIdentity([new Claim(type, value)]));
        Assert.Equal(expected, new KeycloakIdentityProvider().GetTenantId(user));
    }

    /// <summary>
    /// The email is trimmed and its case kept when no domain is given. With a domain, that domain
    /// is trimmed, lowercased and replaces the email's own domain. An empty local part or a missing
    /// "@" gives null.
    /// </summary>
    [Theory]
    [InlineData(" ann@Example.com ", null, "ann@Example.com")]
    [InlineData("ann@example.com", " Corp.IO ", "ann@corp.io")]
    [InlineData("@example.com", null, null)]
    [InlineData("ann", null, null)]
    public void The_upn_claim_is_derived_from_the_email(string email, string? domain, string? expected)
        => Assert.Equal(expected, UpnClaimTransformation.BuildUpn(email, domain));
}
