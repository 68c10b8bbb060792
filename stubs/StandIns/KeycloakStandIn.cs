// Stand-in for Keycloak, the sign-in service 032 (ValraVan.Identity.Keycloak) and the host's JWT
// bearer handler talk to. A plain stand-in that lets the code run, not the real server: realms and
// users live in memory; each start makes a new RSA key, so its tokens outlive neither it nor a restart.
// - GET  /realms/{realm}/.well-known/openid-configuration  → issuer and the endpoints below
// - GET  /realms/{realm}/protocol/openid-connect/certs     → the RSA signing key as a JWK set
// - POST /realms/{realm}/protocol/openid-connect/token     → password grant: an RS256 access token with
//   iss, sub, aud (client_id and valravan-api), exp, iat, azp,
//   preferred_username, email, tenant_id (the user's tenant_id attribute) and realm_access.roles;
//   authorization_code grant (the code flow with PKCE): that access token and an id_token (the same
//   user claims, aud = client_id, nonce)
// - GET  /realms/{realm}/protocol/openid-connect/auth      → a sign-in form for the realm's users; its POST
//   with a right password answers redirect_uri with code and state (no sign-in session is kept)
// - GET  /realms/{realm}/protocol/openid-connect/userinfo  → the user claims, with an access token
// - GET  /realms/{realm}/protocol/openid-connect/logout    → back to post_logout_redirect_uri (with state)
// - Admin API, with a bearer token of the master realm:
//   POST /admin/realms/{realm}/users {username, email, enabled, attributes, credentials:[{value}], realmRoles}
//   GET  /admin/realms/{realm}/users?username=&exact= or ?q=key:value (an attribute), GET /admin/realms/{realm}/users/{id}
//   PUT  /admin/realms/{realm}/users/{id} {…, attributes} (the attributes are kept)
//   GET  /admin/realms/{realm}/users/{id}/role-mappings/realm/composite → [{"name":…}]
// The master realm starts with one user, admin / admin.
// Settings: Identity:Provider=keycloak, Keycloak:Authority=http://127.0.0.1:{port}/keycloak/realms/{realm},
// Keycloak:Audience=valravan-api, Keycloak:AllowHttpMetadata=true, Keycloak:AdminUser / AdminPassword,
// Keycloak:OidcClientId for the browser sign-in.
using System.Buffers.Text;
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.WebUtilities;

namespace ValraVan.StandIns;

/// <summary>
/// Serves Keycloak's discovery, sign-in, token, userinfo, logout and user-admin routes from
/// in-memory realms and one per-process signing key. Every route reaches a realm through Users,
/// which creates the realm on first use, so an unknown realm never gives the 404 that Keycloak
/// returns.
/// </summary>
public static class KeycloakStandIn
{
    private const int Lifetime = 300;
    private const string Audience = "valravan-api", AdminUser = "admin", AdminPassword = "admin";

    private sealed record User(string Id, string Username, string? Email, string? Password, bool Enabled,
        JsonObject Attributes, string[] Roles);

    /// <summary>An authorization code, good once within the token lifetime.</summary>
    private sealed record Grant(string Realm, string UserId, string ClientId, string RedirectUri, string? Nonce,
        string? Challenge, string? Method, long Expires);

    public static void MapKeycloak(this WebApplication app)
    {
        var rsa = RSA.Create(2048);
        var kid = Guid.NewGuid().ToString("N");
        var realms = new ConcurrentDictionary<string, ConcurrentDictionary<string, User>>();
        ConcurrentDictionary<string, User> Users(string realm) => realms.GetOrAdd(realm, _ => new());
        var grants = new ConcurrentDictionary<string, Grant>();
        var admin = new User(Guid.NewGuid().ToString(), AdminUser, null, AdminPassword, true, [], ["admin"]);
        Users("master")[admin.Id] = admin;

        var group = app.MapGroup("/keycloak");
        string Issuer(HttpRequest request, string realm) =>
            $"{request.Scheme}://{request.Host}{request.PathBase}/keycloak/realms/{realm}";

        group.MapGet("/realms/{realm}/.well-known/openid-configuration", (string realm, HttpRequest request) =>
        {
            var issuer = Issuer(request, realm);
            return Results.Json(new Dictionary<string, object>
            {
                ["issuer"] = issuer,
                ["authorization_endpoint"] = $"{issuer}/protocol/openid-connect/auth",
                ["token_endpoint"] = $"{issuer}/protocol/openid-connect/token",
                ["jwks_uri"] = $"{issuer}/protocol/openid-connect/certs",
                ["userinfo_endpoint"] = $"{issuer}/protocol/openid-connect/userinfo",
                ["end_session_endpoint"] = $"{issuer}/protocol/openid-connect/logout",
                ["grant_types_supported"] = new[] { "password", "authorization_code" },
                ["response_types_supported"] = new[] { "code" },
                ["subject_types_supported"] = new[] { "public" },
                ["id_token_signing_alg_values_supported"] = new[] { "RS256" },
            });
        });

        group.MapGet("/realms/{realm}/protocol/openid-connect/certs", () =>
        {
            var key = rsa.ExportParameters(false);
            return Results.Json(new
            {
                keys = new[] { new { kid, kty = "RSA", alg = "RS256", use = "sig", n = Base64Url.EncodeToString(key.Modulus!), e = Base64Url.EncodeToString(key.Exponent!) } },
            });
        });

        User? SignIn(string realm, string? username, string? password) =>
            Users(realm).Values.FirstOrDefault(u => string.Equals(u.Username, username, StringComparison.OrdinalIgnoreCase))
                is { Enabled: true, Password: { } known } user && known == password ? user : null;

        // The form posts back to its own address, so the request's parameters stay in the query.
        group.MapMethods("/realms/{realm}/protocol/openid-connect/auth", ["GET", "POST"], async (string realm, HttpRequest request) =>
        {
            var query = request.Query;
            if (query["response_type"] != "code" || (string?)query["redirect_uri"] is not { Length: > 0 } redirectUri)
                return Results.Json(new { error = "invalid_request" }, statusCode: 400);
            string? username = query["login_hint"], failed = null;
            if (HttpMethods.IsPost(request.Method))
            {
                var form = await request.ReadFormAsync();
                username = form["username"];
                if (SignIn(realm, username, form["password"]) is { } user)
                {
                    var code = Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(32));
                    // Any client_id and redirect_uri are taken as sent, where Keycloak rejects an
                    // unknown client or a redirect_uri that the client has not registered.
                    grants[code] = new Grant(realm, user.Id, (string?)query["client_id"] ?? "", redirectUri, query["nonce"],
                        query["code_challenge"], query["code_challenge_method"], DateTimeOffset.UtcNow.ToUnixTimeSeconds() + Lifetime);
                    return Results.Redirect(QueryHelpers.AddQueryString(redirectUri,
                        new Dictionary<string, string?> { ["code"] = code, ["state"] = query["state"] }));
                }
                failed = "<p>Invalid username or password.</p>";
            }
            return Results.Content($"""
                <!DOCTYPE html><html><body><h1>Sign in to {WebUtility.HtmlEncode(realm)}</h1>{failed}
                <form method="post"><label>Username <input name="username" value="{WebUtility.HtmlEncode(username)}"></label>
                <label>Password <input name="password" type="password"></label> <button type="submit">Sign in</button></form></body></html>
                """, "text/html");
        });

        group.MapPost("/realms/{realm}/protocol/openid-connect/token", async (string realm, HttpRequest request) =>
        {
            var form = await request.ReadFormAsync();
            // No client secret is read, so a confidential client is never authenticated here,
            // unlike Keycloak.
            var clientId = (string?)form["client_id"] ?? "";
            User? user;
            string? nonce = null;
            if (form["grant_type"] == "password")
            {
                if ((user = SignIn(realm, form["username"], form["password"])) is null)
                    return Results.Json(new { error = "invalid_grant", error_description = "Invalid user credentials" }, statusCode: 401);
            }
            else if (form["grant_type"] == "authorization_code")
            {
                // A code is good once, for the client and redirect_uri it was issued to, with the PKCE
                // verifier of its challenge.
                if (!grants.TryRemove((string?)form["code"] ?? "", out var grant) || grant.Realm != realm || grant.ClientId != clientId
                    || grant.RedirectUri != form["redirect_uri"] || grant.Expires < DateTimeOffset.UtcNow.ToUnixTimeSeconds()
                    || grant.Challenge is not null && grant.Challenge != (grant.Method == "S256"
                        ? Base64Url.EncodeToString(SHA256.HashData(Encoding.ASCII.GetBytes((string?)form["code_verifier"] ?? "")))
                        : form["code_verifier"])
                    || !Users(realm).TryGetValue(grant.UserId, out user))
                    return Results.Json(new { error = "invalid_grant", error_description = "Code not valid" }, statusCode: 400);
                nonce = grant.Nonce;
            }
            else
                return Results.Json(new { error = "unsupported_grant_type" }, statusCode: 400);

            var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            JsonObject Claims(JsonNode audience)
            {
                var claims = UserClaims(user);
                claims["iss"] = Issuer(request, realm);
                claims["aud"] = audience;
                claims["exp"] = now + Lifetime;
                claims["iat"] = now;
                claims["azp"] = clientId;
                return claims;
            }
            var access = Sign(rsa, kid, Claims(new JsonArray(new[] { clientId, Audience }.Where(a => a.Length > 0).Distinct().Select(a => (JsonNode)a!).ToArray())));
            // Neither grant returns a refresh_token, unlike Keycloak, which by default issues one
            // with the access token.
            if (form["grant_type"] == "password")
                return Results.Json(new { access_token = access, expires_in = Lifetime, token_type = "Bearer" });
            var idToken = Claims(clientId);
            if (nonce is not null) idToken["nonce"] = nonce;
            return Results.Json(new { access_token = access, id_token = Sign(rsa, kid, idToken), expires_in = Lifetime, token_type = "Bearer" });
        });

        group.MapGet("/realms/{realm}/protocol/openid-connect/userinfo", (string realm, HttpRequest request) =>
            StandInServer.Bearer(request) is { } token && Verify(rsa, token) is { } claims && (string?)claims["iss"] == Issuer(request, realm)
            && Users(realm).TryGetValue((string?)claims["sub"] ?? "", out var user)
                ? Results.Json(UserClaims(user))
                : Results.Json(new { error = "invalid_token" }, statusCode: 401));

        // Any post_logout_redirect_uri is followed without id_token_hint or client_id, where
        // Keycloak checks it against a registered client.
        group.MapGet("/realms/{realm}/protocol/openid-connect/logout", (string? post_logout_redirect_uri, string? state) =>
            post_logout_redirect_uri is not { Length: > 0 } back
                ? Results.Content("<!DOCTYPE html><html><body><p>You are signed out.</p></body></html>", "text/html")
                : Results.Redirect(state is null ? back : QueryHelpers.AddQueryString(back, "state", state)));

        var adminApi = group.MapGroup("/admin/realms/{realm}").AddEndpointFilter(async (context, next) =>
        {
            var request = context.HttpContext.Request;
            var header = request.Headers.Authorization.ToString();
            var claims = header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? Verify(rsa, header[7..]) : null;
            // Any signed, unexpired token from the master realm passes, whatever its user's roles,
            // while Keycloak also requires admin rights on the realm.
            return claims is not null && (string?)claims["iss"] == Issuer(request, "master")
                ? await next(context)
                : Results.Json(new { error = "HTTP 401 Unauthorized" }, statusCode: 401);
        });

        adminApi.MapPost("/users", async (string realm, HttpRequest request) =>
        {
            if (await JsonNode.ParseAsync(request.Body) is not JsonObject body || (string?)body["username"] is not { Length: > 0 } username)
                return Results.Json(new { errorMessage = "username is required" }, statusCode: 400);
            var users = Users(realm);
            if (users.Values.Any(u => string.Equals(u.Username, username, StringComparison.OrdinalIgnoreCase)))
                return Results.Json(new { errorMessage = "User exists with same username" }, statusCode: 409);
            var user = new User(Guid.NewGuid().ToString(), username.ToLowerInvariant(), (string?)body["email"],
                body["credentials"] is JsonArray { Count: > 0 } credentials ? (string?)credentials[0]!["value"] : null,
                (bool?)body["enabled"] ?? false,
                body["attributes"] is JsonObject attributes ? (JsonObject)attributes.DeepClone() : [],
                body["realmRoles"] is JsonArray roles ? roles.Select(r => (string)r!).ToArray() : []);
            users[user.Id] = user;
            return Results.Created($"{request.Scheme}://{request.Host}{request.PathBase}{request.Path}/{user.Id}", null);
        });

        // The first paging parameter that Keycloak accepts is not read, so only the first max
        // users (default 100) can ever be listed.
        adminApi.MapGet("/users", (string realm, string? username, bool? exact, string? q, int? max) =>
            Results.Json(Users(realm).Values
                .Where(u => username is null || (exact == true
                    ? string.Equals(u.Username, username, StringComparison.OrdinalIgnoreCase)
                    : u.Username.Contains(username, StringComparison.OrdinalIgnoreCase)))
                .Where(u => q?.Split(':', 2) is not [var key, var value]
                    || u.Attributes[key] is JsonArray values && values.Any(v => v?.ToString() == value))
                .Take(max ?? 100).Select(Representation)));

        adminApi.MapGet("/users/{id}", (string realm, string id) =>
            Users(realm).TryGetValue(id, out var user) ? Results.Json(Representation(user)) : UserNotFound());

        // The admin client writes a user back whole; the stand-in keeps the attributes it sends.
        adminApi.MapPut("/users/{id}", async (string realm, string id, HttpRequest request) =>
        {
            // Only attributes are taken from the body; username, email, enabled and credentials
            // sent with it are dropped, while Keycloak updates every field the representation
            // carries.
            if (!Users(realm).TryGetValue(id, out var user)) return UserNotFound();
            if (await JsonNode.ParseAsync(request.Body) is JsonObject { } body && body["attributes"] is JsonObject attributes)
                Users(realm)[id] = user with { Attributes = (JsonObject)attributes.DeepClone() };
            return Results.NoContent();
        });

        adminApi.MapGet("/users/{id}/role-mappings/realm/composite", (string realm, string id) =>
            Users(realm).TryGetValue(id, out var user)
                ? Results.Json(user.Roles.Select(r => new { name = r, composite = false, clientRole = false }))
                : UserNotFound());
    }

    /// <summary>The user's claims, in the tokens and from userinfo.</summary>
    private static JsonObject UserClaims(User user)
    {
        var claims = new JsonObject
        {
            ["sub"] = user.Id,
            ["preferred_username"] = user.Username,
            ["realm_access"] = new JsonObject { ["roles"] = new JsonArray(user.Roles.Select(r => (JsonNode)r!).ToArray()) },
        };
        if (user.Email is not null) claims["email"] = user.Email;
        if (user.Attributes["tenant_id"] is JsonArray { Count: > 0 } tenant) claims["tenant_id"] = tenant[0]!.DeepClone();
        return claims;
    }

    private static IResult UserNotFound() => Results.Json(new { error = "User not found" }, statusCode: 404);

    private static JsonObject Representation(User user) => new()
    {
        ["id"] = user.Id,
        ["username"] = user.Username,
        ["email"] = user.Email,
        ["enabled"] = user.Enabled,
        ["attributes"] = user.Attributes.DeepClone(),
    };

    private static string Sign(RSA rsa, string kid, JsonObject claims)
    {
        var input = Base64Url.EncodeToString(JsonSerializer.SerializeToUtf8Bytes(new { alg = "RS256", typ = "JWT", kid })) + "."
                    + Base64Url.EncodeToString(Encoding.UTF8.GetBytes(claims.ToJsonString()));
        var signature = rsa.SignData(Encoding.ASCII.GetBytes(input), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        return input + "." + Base64Url.EncodeToString(signature);
    }

    /// <summary>The claims of a token this stand-in signed and that has not expired, else null.</summary>
    private static JsonObject? Verify(RSA rsa, string token)
    {
        var parts = token.Split('.');
        try
        {
            if (parts.Length != 3 || !rsa.VerifyData(Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]), Base64Url.DecodeFromChars(parts[2]),
                    HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
                return null;
            var claims = JsonNode.Parse(Base64Url.DecodeFromChars(parts[1])) as JsonObject;
            return (long?)claims?["exp"] > DateTimeOffset.UtcNow.ToUnixTimeSeconds() ? claims : null;
        }
        catch (FormatException) { return null; }
        catch (JsonException) { return null; }
    }
}
