/*
 * Drives the Keycloak admin client against KeycloakTestHost. The host records every HTTP request,
 * answers token fetches with a fixed token, and answers admin calls through the Respond delegate
 * each test sets. The tests pin down four things: the exact order of REST calls for creating a
 * member, the read-then-write-whole-user shape of attribute updates, the query and uniqueness rule
 * of reverse lookup by attribute, and how a 404 differs from other failures.
 */
using System.Net;
using System.Text.Json;

namespace ValraVan.Tests.Identity;

public class KeycloakAdminClientTests
{
    private const string Realm = KeycloakTestHost.Base + "/admin/realms/acme";

    [Fact]
    public async Task Creating_a_member_creates_the_user_sets_a_temporary_password_and_grants_roles()
    {
        using var kc = new KeycloakTestHost();
        // The username lookup returns user id u1 and the role lookup returns role r1. Every other
        // call, including the create POST, gets 201 with an empty body.
        kc.Respond = (method, url) => url switch
        {
            _ when url.Contains("/users?username=") => (HttpStatusCode.OK, """[{"id":"u1"}]"""),
            _ when url.EndsWith("/roles/ops") => (HttpStatusCode.OK, """{"id":"r1","name":"ops"}"""),
            _ => (HttpStatusCode.Created, ""),
        };

        var id = await kc.Admin.CreateMemberAsync("ann+1@x.io", "tmp", ["ops"]);

        Assert.Equal("u1", id);
        var token = Assert.Single(kc.Sent, r => r.Url.Contains("/protocol/openid-connect/token"));
        Assert.Contains("username=root", token.Body);
        Assert.Contains("grant_type=password", token.Body);
        Assert.All(kc.AdminCalls, r => Assert.Equal("adm-tok", r.Bearer));
        // The order matters. The user is created, then looked up by exact username to learn its
        // id, then its password is reset, then the role is resolved by name and mapped last. The
        // username is URL-escaped, so "+" becomes %2B and "@" becomes %40.
        Assert.Equal(new[]
        {
            $"POST {Realm}/users",
            $"GET {Realm}/users?username=ann%2B1%40x.io&exact=true",
            $"PUT {Realm}/users/u1/reset-password",
            $"GET {Realm}/roles/ops",
            $"POST {Realm}/users/u1/role-mappings/realm",
        }, kc.AdminCalls.Select(r => $"{r.Method} {r.Url}"));
        Assert.Equal("ann+1@x.io", JsonDocument.Parse(kc.AdminCalls[0].Body!).RootElement.GetProperty("username").GetString());
        Assert.True(JsonDocument.Parse(kc.AdminCalls[2].Body!).RootElement.GetProperty("temporary").GetBoolean());
        // The role-mapping body is the role representation exactly as fetched, wrapped in a JSON
        // array.
        Assert.Equal("""[{"id":"r1","name":"ops"}]""", kc.AdminCalls[4].Body);
    }

    [Fact]
    public async Task Setting_an_attribute_writes_back_the_whole_user_with_that_attribute_replaced()
    {
        using var kc = new KeycloakTestHost();
        // Every call, including the GET of u1, returns this user. The PUT must therefore carry
        // over username, enabled and the untouched lang attribute from what was read.
        kc.Respond = (_, _) => (HttpStatusCode.OK,
            """{"id":"u1","username":"ann","enabled":true,"attributes":{"chat":["1","2"],"lang":["en"]}}""");

        await kc.Admin.SetUserAttributeAsync("u1", "chat", "42");

        var put = kc.AdminCalls.Last();
        Assert.Equal((HttpMethod.Put, $"{Realm}/users/u1"), (put.Method, put.Url));
        var user = JsonDocument.Parse(put.Body!).RootElement;
        Assert.Equal("ann", user.GetProperty("username").GetString());
        Assert.True(user.GetProperty("enabled").GetBoolean());
        Assert.Equal("""["42"]""", user.GetProperty("attributes").GetProperty("chat").GetRawText());
        Assert.Equal("""["en"]""", user.GetProperty("attributes").GetProperty("lang").GetRawText());
    }

    /// <summary>
    /// Both two matches and no match give null. The query asks for at most two results, which is
    /// enough to tell one match from several. The search text "telegram chat:7" is escaped as a
    /// whole, so the space becomes %20 and the colon %3A.
    /// </summary>
    [Theory]
    [InlineData("""[{"id":"u1"}]""", "u1")]
    [InlineData("""[{"id":"u1"},{"id":"u2"}]""", null)]
    [InlineData("[]", null)]
    public async Task Reverse_lookup_by_attribute_answers_only_for_a_unique_match(string users, string? expected)
    {
        using var kc = new KeycloakTestHost();
        kc.Respond = (_, _) => (HttpStatusCode.OK, users);

        Assert.Equal(expected, await kc.Admin.GetUserIdByAttributeAsync("telegram chat", "7"));
        Assert.Equal($"{Realm}/users?q=telegram%20chat%3A7&max=2", Assert.Single(kc.AdminCalls).Url);
    }

    [Fact]
    public async Task A_missing_user_reads_as_null_but_a_server_error_throws()
    {
        using var kc = new KeycloakTestHost();
        kc.Respond = (_, url) => url.Contains("/users/gone") ? (HttpStatusCode.NotFound, "") : (HttpStatusCode.InternalServerError, "boom");

        // A 404 for "gone" makes its email null and its roles empty. The 500 for u1 instead
        // surfaces as HttpRequestException.
        Assert.Null(await kc.Admin.GetUserEmailAsync("gone"));
        Assert.Empty(await kc.Admin.GetUserRealmRolesAsync("gone"));
        await Assert.ThrowsAsync<HttpRequestException>(() => kc.Admin.GetUserEmailAsync("u1"));
    }
}
