/*
 * Wraps Keycloak's admin REST API to read and write user attributes, find a user by attribute,
 * read a user's email and effective realm roles, and list, create, delete and change the roles of
 * members. Every request takes its base URL, realm and admin bearer token from the connection
 * factory and is sent through its ExecuteWithResilienceAsync wrapper. Reads go through
 * SendAdminGetAsync, where 404 becomes null and other failures throw; writes go through
 * SendAdminAsync, where every non-success status throws. Response JSON is mapped onto the private
 * projection classes with the shared camelCase options.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using ValraVan.Identity.Abstractions;
using ValraVan.Identity.Keycloak.Infrastructure;
using Microsoft.Extensions.Logging;
using HttpRequestException = System.Net.Http.HttpRequestException;

namespace ValraVan.Identity.Keycloak;

/// <summary>
/// Admin REST client for <see cref="IKeycloakUserAttributes"/>. Implements
/// the lookup and per-user attribute update directly against KC's admin API
/// (<c>/admin/realms/{realm}/users</c>) so the abstractions side has no SDK
/// dependency.
/// </summary>
public sealed class KeycloakAdminClient :
    IKeycloakAdminClient,
    IKeycloakUserAttributes,
    IKeycloakUserLookup,
    IKeycloakUserProfile,
    IKeycloakUserRoles,
    IKeycloakUserAdmin
{
    // Shared camelCase options (KeycloakJsonOptions).
    private static readonly JsonSerializerOptions s_camelCase = KeycloakJsonOptions.CamelCase;

    /// <summary>
    /// Source of base URL, realm, admin token and the resilient HTTP execution; every admin request
    /// in this class goes through it.
    /// </summary>
    private readonly IKeycloakConnectionFactory _connection;
    private readonly ILogger<KeycloakAdminClient> _logger;

    public KeycloakAdminClient(IKeycloakConnectionFactory connection, ILogger<KeycloakAdminClient> logger)
    {
        _connection = connection;
        _logger = logger;
    }

    /// <summary>
    /// Only the first value of the multi-valued attribute is returned, so {"dept":["a","b"]} gives
    /// "a".
    /// </summary>
    public async Task<string?> GetUserAttributeAsync(string userId, string key, CancellationToken cancellationToken = default)
    {
        var rep = await GetUserRepresentationAsync(userId, cancellationToken).ConfigureAwait(false);
        // Null covers a missing user (404), absent attributes, an absent key and an empty value
        // list alike.
        if (rep == null) return null;
        if (rep.Attributes == null || !rep.Attributes.TryGetValue(key, out var values)) return null;
        return values is { Count: > 0 } ? values[0] : null;
    }

    public async Task SetUserAttributeAsync(
        string userId, string key, string value, CancellationToken cancellationToken = default)
    {
        // Read-modify-write: the whole fetched representation is PUT back, and properties captured
        // in Extra are serialized back with it, so fields not modelled here are sent unchanged.
        var rep = await GetUserRepresentationAsync(userId, cancellationToken).ConfigureAwait(false)
                  ?? throw new InvalidOperationException(
                      $"Keycloak user {userId} not found — cannot set attribute {key}.");

        rep.Attributes ??= new Dictionary<string, List<string>>(StringComparer.Ordinal);
        // Replaces any existing values, so a key holding ["a","b"] ends up as [value].
        rep.Attributes[key] = new List<string> { value };

        // The token is fetched once, so every retry inside the resilience wrapper reuses it.
        var adminToken = await _connection.GetAdminTokenAsync(cancellationToken).ConfigureAwait(false);
        var baseUrl = _connection.GetBaseUrl();
        var realm = _connection.GetRealm();
        var url = $"{baseUrl}/admin/realms/{realm}/users/{userId}";
        var json = JsonSerializer.Serialize(rep, s_camelCase);

        var response = await _connection.ExecuteWithResilienceAsync(async (http, _) =>
        {
            // Content and request are built inside the lambda because an HttpRequestMessage can be
            // sent only once; each retry needs fresh instances.
            using var content = new StringContent(json, Encoding.UTF8, "application/json");
            using var req = new HttpRequestMessage(HttpMethod.Put, url) { Content = content };
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", adminToken);
            return await http.SendAsync(req, _).ConfigureAwait(false);
        }, cancellationToken).ConfigureAwait(false);

        // Unlike the GET helper, a 404 here is not turned into null and throws like any other
        // failure.
        if (!response.IsSuccessStatusCode)
        {
            var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            _logger.LogError("Keycloak admin PUT user {UserId} failed: {Status} {Body}",
                userId, response.StatusCode, Truncate(body, 200));
            throw new HttpRequestException($"Keycloak admin set-attribute failed: {(int)response.StatusCode}");
        }

        _logger.LogDebug("Set Keycloak attribute {Key} on user {UserId}", key, userId);
    }

    public async Task<string?> GetUserIdByAttributeAsync(
        string key, string value, CancellationToken cancellationToken = default)
    {
        // Keycloak's q search takes key:value pairs; the pair is escaped whole, so "dept:ops" is
        // sent as "dept%3Aops".
        var query = Uri.EscapeDataString($"{key}:{value}");
        // max=2 is enough to tell a unique match from a duplicate without fetching every match.
        var url = $"{_connection.GetBaseUrl()}/admin/realms/{_connection.GetRealm()}/users?q={query}&max=2";
        var body = await SendAdminGetAsync(url, "user-search", cancellationToken).ConfigureAwait(false);
        if (body == null) return null;

        var users = JsonSerializer.Deserialize<List<UserRepresentation>>(body, s_camelCase);
        if (users == null || users.Count == 0) return null;
        // Two or more matches return null, the same result as no match; only the error log tells
        // them apart.
        if (users.Count > 1)
        {
            _logger.LogError(
                "Multiple Keycloak users share attribute {Key}={Value}: {Users}. Refusing reverse lookup — "
                + "attribute must be unique per user.",
                key, value, string.Join(",", users.ConvertAll(u => u.Id)));
            return null;
        }
        return users[0].Id;
    }

    // ─── helpers ──────────────────────────────────────────────────────────

    private async Task<UserRepresentation?> GetUserRepresentationAsync(string userId, CancellationToken ct)
    {
        var url = $"{_connection.GetBaseUrl()}/admin/realms/{_connection.GetRealm()}/users/{userId}";
        var body = await SendAdminGetAsync(url, "get-user", ct).ConfigureAwait(false);
        // A 404 from the GET arrives as a null body and becomes a null representation.
        return body == null ? null : JsonSerializer.Deserialize<UserRepresentation>(body, s_camelCase);
    }

    /// <summary>
    /// Admin-token GET → body string. 404 → null; any other non-success status
    /// throws. Centralises the token-fetch + resilience wrapping shared by the
    /// admin queries the class issues.
    /// </summary>
    private async Task<string?> SendAdminGetAsync(string url, string operation, CancellationToken ct)
    {
        // The token is obtained before the wrapper, so retries send the same bearer value.
        var token = await _connection.GetAdminTokenAsync(ct).ConfigureAwait(false);

        var response = await _connection.ExecuteWithResilienceAsync(async (http, innerCt) =>
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, url);
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            return await http.SendAsync(req, innerCt).ConfigureAwait(false);
        }, ct).ConfigureAwait(false);

        // 404 maps to null so callers can treat a missing user or role as "not found" rather than
        // an error.
        if (response.StatusCode == HttpStatusCode.NotFound) return null;
        if (!response.IsSuccessStatusCode)
        {
            var body = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            _logger.LogError("Keycloak admin {Operation} failed: {Status} {Body}",
                operation, response.StatusCode, Truncate(body, 200));
            throw new HttpRequestException($"Keycloak admin {operation} failed: {(int)response.StatusCode}");
        }

        // Only the raw body is returned; each caller deserializes it into its own shape.
        return await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Keeps logged error bodies bounded: a 250-character body is logged as its first 200
    /// characters plus "…".
    /// </summary>
    private static string Truncate(string s, int max) => s.Length <= max ? s : s[..max] + "…";

    // ─── IKeycloakUserProfile ─────────────────────────────────────────────

    public async Task<string?> GetUserEmailAsync(string userId, CancellationToken cancellationToken = default)
    {
        var rep = await GetUserRepresentationAsync(userId, cancellationToken).ConfigureAwait(false);
        return rep?.Email;
    }

    // ─── IKeycloakUserRoles ───────────────────────────────────────────────

    public async Task<IReadOnlyList<string>> GetUserRealmRolesAsync(string userId, CancellationToken cancellationToken = default)
    {
        // The composite endpoint returns effective realm roles, including those reached through
        // composite roles, not only direct mappings.
        var url = $"{_connection.GetBaseUrl()}/admin/realms/{_connection.GetRealm()}/users/{userId}/role-mappings/realm/composite";
        var body = await SendAdminGetAsync(url, "role-mappings", cancellationToken).ConfigureAwait(false);
        var roles = body == null ? null : JsonSerializer.Deserialize<List<RoleRepresentation>>(body, s_camelCase);
        // A missing user (404) and a user with no roles both give an empty list.
        if (roles == null || roles.Count == 0) return System.Array.Empty<string>();

        var names = new List<string>(roles.Count);
        foreach (var r in roles)
            if (!string.IsNullOrEmpty(r.Name)) names.Add(r.Name!);
        return names;
    }

    // ─── IKeycloakUserAdmin (governed membership) ─────────────────────────

    public async Task<IReadOnlyList<KeycloakMember>> ListMembersAsync(
        int max = 200, CancellationToken ct = default)
    {
        // Keeps the page size within 1–500: 0 becomes 1 and 1000 becomes 500.
        max = System.Math.Clamp(max, 1, 500);
        var url = $"{_connection.GetBaseUrl()}/admin/realms/{_connection.GetRealm()}/users?max={max}";
        var body = await SendAdminGetAsync(url, "list-members", ct).ConfigureAwait(false);
        var users = body == null ? null : JsonSerializer.Deserialize<List<UserRepresentation>>(body, s_camelCase);
        if (users == null || users.Count == 0) return System.Array.Empty<KeycloakMember>();

        var result = new List<KeycloakMember>(users.Count);
        foreach (var u in users)
        {
            // Users without an id are dropped, since the role lookup needs one.
            if (string.IsNullOrEmpty(u.Id)) continue;
            // One extra GET per user, issued one after another, so a page of 200 users costs 201
            // admin requests.
            var roles = await GetUserRealmRolesAsync(u.Id, ct).ConfigureAwait(false);
            // Username and enabled come from the extension data; username falls back to the id,
            // and enabled is false unless the JSON value is literally true.
            var username = u.Extra != null && u.Extra.TryGetValue("username", out var un)
                ? un.GetString() ?? u.Id : u.Id;
            var enabled = u.Extra != null && u.Extra.TryGetValue("enabled", out var en)
                          && en.ValueKind == JsonValueKind.True;
            result.Add(new KeycloakMember(u.Id, username, u.Email, enabled, roles));
        }
        return result;
    }

    public async Task<string> CreateMemberAsync(
        string email, string temporaryPassword, IReadOnlyList<string> realmRoles,
        CancellationToken ct = default)
    {
        var baseUrl = $"{_connection.GetBaseUrl()}/admin/realms/{_connection.GetRealm()}";

        // 1. Create the user (username = email).
        var createBody = JsonSerializer.Serialize(new
        {
            username = email,
            email,
            enabled = true,
            emailVerified = true,
        });
        // Serialized with default options; the anonymous type's member names are already the
        // lowercase names the API expects.
        await SendAdminAsync(HttpMethod.Post, $"{baseUrl}/users", createBody, "create-member", ct).ConfigureAwait(false);

        // 2. Resolve the new user's id.
        var lookupUrl = $"{baseUrl}/users?username={Uri.EscapeDataString(email)}&exact=true";
        // The user id is found by an exact username match, relying on username having been set to
        // the email.
        var lookupBody = await SendAdminGetAsync(lookupUrl, "lookup-member", ct).ConfigureAwait(false);
        var users = lookupBody == null ? null : JsonSerializer.Deserialize<List<UserRepresentation>>(lookupBody, s_camelCase);
        // The first match is taken; if none is found the method throws, and the user created in
        // step 1 stays in place.
        var userId = users?.FirstOrDefault()?.Id
                     ?? throw new InvalidOperationException($"Keycloak member {email} not found after create.");

        // 3. Set the temporary password (forces change on first login).
        var pwBody = JsonSerializer.Serialize(new { type = "password", value = temporaryPassword, temporary = true });
        // temporary=true makes Keycloak require a password change at first login.
        await SendAdminAsync(HttpMethod.Put, $"{baseUrl}/users/{userId}/reset-password", pwBody, "set-temp-password", ct).ConfigureAwait(false);

        // 4. Grant the requested realm roles.
        foreach (var role in realmRoles)
            await SetRealmRoleAsync(userId, role, granted: true, ct).ConfigureAwait(false);

        // A failure in steps 2–4 throws without undoing the earlier steps.
        return userId;
    }

    public async Task SetRealmRoleAsync(
        string userId, string role, bool granted, CancellationToken ct = default)
    {
        var baseUrl = $"{_connection.GetBaseUrl()}/admin/realms/{_connection.GetRealm()}";

        // Resolve the role representation (POST/DELETE role-mappings
        // both take a JSON array of role representations).
        var roleBody = await SendAdminGetAsync($"{baseUrl}/roles/{Uri.EscapeDataString(role)}", "get-role", ct).ConfigureAwait(false)
                       ?? throw new InvalidOperationException($"Realm role '{role}' does not exist.");
        // The role JSON is wrapped as text rather than reparsed, so {"name":"admin",…} becomes
        // [{"name":"admin",…}].
        var rolesArray = $"[{roleBody}]";

        // The same endpoint grants with POST and revokes with DELETE; only the verb and the log
        // label change.
        await SendAdminAsync(
            granted ? HttpMethod.Post : HttpMethod.Delete,
            $"{baseUrl}/users/{userId}/role-mappings/realm",
            rolesArray,
            granted ? "grant-role" : "revoke-role",
            ct).ConfigureAwait(false);
    }

    /// <summary>
    /// A missing user throws here, because SendAdminAsync treats 404 as failure.
    /// </summary>
    public Task DeleteMemberAsync(string userId, CancellationToken ct = default)
        => SendAdminAsync(
            HttpMethod.Delete,
            $"{_connection.GetBaseUrl()}/admin/realms/{_connection.GetRealm()}/users/{userId}",
            null, "delete-member", ct);

    /// <summary>
    /// Admin call (PUT/POST/DELETE) with an optional JSON body;
    /// throws on any non-success status. 404→throw too (an admin call against a
    /// missing user is a genuine error here, unlike the read path).
    /// </summary>
    private async Task SendAdminAsync(HttpMethod method, string url, string? body, string op, CancellationToken ct)
    {
        // As in the GET helper, one token serves all retries of this call.
        var token = await _connection.GetAdminTokenAsync(ct).ConfigureAwait(false);

        var response = await _connection.ExecuteWithResilienceAsync(async (http, innerCt) =>
        {
            using var req = new HttpRequestMessage(method, url);
            // A null body sends no content, as in the delete call.
            if (body != null)
                req.Content = new StringContent(body, Encoding.UTF8, "application/json");
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            return await http.SendAsync(req, innerCt).ConfigureAwait(false);
        }, ct).ConfigureAwait(false);

        if (!response.IsSuccessStatusCode)
        {
            var rb = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            _logger.LogError("Keycloak admin {Op} failed: {Status} {Body}", op, response.StatusCode, Truncate(rb, 200));
            throw new HttpRequestException($"Keycloak admin {op} failed: {(int)response.StatusCode}");
        }
    }

    // Minimal projections of KC's admin-representation JSON.
    private sealed class UserRepresentation
    {
        /// <summary>
        /// Id and Email are the only user fields read by name; Attributes is also written back in
        /// SetUserAttributeAsync.
        /// </summary>
        public string? Id { get; set; }
        public string? Email { get; set; }
        public Dictionary<string, List<string>>? Attributes { get; set; }

        /// <summary>
        /// Any user representation properties we don't model explicitly
        /// (username, enabled, …). Captured wholesale via
        /// <see cref="JsonExtensionDataAttribute"/>.
        /// </summary>
        [JsonExtensionData]
        public System.Collections.Generic.Dictionary<string, JsonElement>? Extra { get; set; }
    }

    /// <summary>
    /// Only Name is read, in GetUserRealmRolesAsync; SetRealmRoleAsync forwards the raw role JSON
    /// instead of this type.
    /// </summary>
    private sealed class RoleRepresentation
    {
        public string? Name { get; set; }
    }
}
