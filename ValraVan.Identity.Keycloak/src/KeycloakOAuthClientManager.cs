/*
 * Keeps one OAuth client per tenant, stored through the secret provider at
 * tenants/{tenantId}/oauth/client, and creates or deletes the matching client in Keycloak through
 * the admin REST API. EnsureClientRegisteredAsync reads the stored client first and calls Keycloak
 * only when nothing is stored, then saves what it registered. GetClientAsync only reads the stored
 * client. RevokeClientAsync reads the stored client, looks up Keycloak's internal id by clientId,
 * deletes that client, and removes the stored secret only once the Keycloak side is known to be
 * gone. All admin calls take their token, base URL, realm and HTTP execution from the connection
 * factory.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using ValraVan.Configuration.Abstractions;
using ValraVan.Identity.Abstractions;
using ValraVan.Identity.Keycloak.Infrastructure;
using Microsoft.Extensions.Logging;

namespace ValraVan.Identity.Keycloak;

/// <summary>
/// Keycloak OAuth client manager.
/// </summary>
public class KeycloakOAuthClientManager : IOAuthClientManager
{
    private static readonly JsonSerializerOptions s_camelCase = KeycloakJsonOptions.CamelCase;

    private readonly IKeycloakConnectionFactory _connectionFactory;
    private readonly IOidcDiscovery _oidcDiscovery;
    private readonly ISecretProvider _secretProvider;
    private readonly ILogger<KeycloakOAuthClientManager> _logger;

    public KeycloakOAuthClientManager(
        IKeycloakConnectionFactory connectionFactory,
        IOidcDiscovery oidcDiscovery,
        ISecretProvider secretProvider,
        ILogger<KeycloakOAuthClientManager> logger)
    {
        _connectionFactory = connectionFactory;
        _oidcDiscovery = oidcDiscovery;
        _secretProvider = secretProvider;
        _logger = logger;
    }

    /// <summary>
    /// Ensure OAuth client is registered for tenant.
    /// Uses Vault as single source of truth (ValraVan ADR-002, ADR-004).
    /// Idempotent - safe to call multiple times.
    /// </summary>
    public async Task<OAuthClient> EnsureClientRegisteredAsync(
        string tenantId, string[] redirectUris, CancellationToken cancellationToken = default)
    {
        // Check Vault first (single source of truth)
        string vaultPath = $"tenants/{tenantId}/oauth/client";
        // A non-null result is returned as stored, without comparing it to redirectUris, so a
        // later call with different redirect URIs gets the earlier client back unchanged.
        OAuthClient? vaultClient = await _secretProvider.GetSecretAsync<OAuthClient>(vaultPath, cancellationToken)
            .ConfigureAwait(false);

        if (vaultClient is not null)
        {
            _logger.LogDebug("OAuth client already registered for tenant {TenantId}", tenantId);
            return vaultClient;
        }

        _logger.LogInformation("Registering OAuth client for tenant {TenantId} via Keycloak Admin API", tenantId);

        // Register directly via Keycloak Admin API (no TOTP required)
        var client = await RegisterClientViaAdminApiAsync(tenantId, redirectUris, cancellationToken).ConfigureAwait(false);

        // Store in Vault
        await _secretProvider.SetSecretAsync(vaultPath, client, cancellationToken).ConfigureAwait(false);
        // Storing happens only after RegisterClientViaAdminApiAsync returns, so a failed
        // registration leaves nothing stored and the next call tries to register again.
        _logger.LogDebug("OAuth client credentials stored in Vault at {Path}", vaultPath);

        return client;
    }

    /// <summary>
    /// Register OAuth client via Keycloak Admin API.
    /// Bypasses TOTP requirement by using admin auth directly.
    /// </summary>
    private async Task<OAuthClient> RegisterClientViaAdminApiAsync(
        string tenantId, string[] redirectUris, CancellationToken cancellationToken)
    {
        // Acquire admin token from connection factory (auto-caches and auto-refreshes)
        var adminToken = await _connectionFactory.GetAdminTokenAsync(cancellationToken).ConfigureAwait(false);

        var baseUrl = _connectionFactory.GetBaseUrl();
        var realm = _connectionFactory.GetRealm();

        // Generate unique client ID for this tenant
        var clientId = $"ValraVan-{tenantId}-{Guid.NewGuid():N}";

        // The secret is generated here and sent in the payload, so the returned OAuthClient
        // already holds the credentials without reading them back from Keycloak.
        var clientSecret = GenerateClientSecret();

        // Register client via Admin API
        var adminApiUrl = $"{baseUrl}/admin/realms/{realm}/clients";
        // The camelCase policy leaves these already camelCase names unchanged. The payload sets up
        // a confidential client with the authorization-code flow and a service account, with
        // implicit and direct-access grants turned off.
        var clientJson = new
        {
            clientId,
            name = $"ValraVan - {tenantId}",
            secret = clientSecret,
            redirectUris,
            serviceAccountsEnabled = true,
            publicClient = false,
            standardFlowEnabled = true,
            implicitFlowEnabled = false,
            directAccessGrantsEnabled = false,
            protocol = "openid-connect",
            defaultClientScopes = new[] { "profile", "email", "roles", "web-origins" },
            optionalClientScopes = new[] { "address", "phone", "offline_access", "tenant_id" }
        };

        var json = JsonSerializer.Serialize(clientJson, s_camelCase);
        // An HttpRequestMessage cannot be sent twice, so the delegate builds a new one each time
        // it runs. The admin token is captured once, before the delegate, so every run of the
        // delegate sends that same token.
        var response = await _connectionFactory.ExecuteWithResilienceAsync(async (httpClient, ct) =>
        {
            var content = new StringContent(json, Encoding.UTF8, "application/json");
            var request = new HttpRequestMessage(HttpMethod.Post, adminApiUrl) { Content = content };
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", adminToken);
            return await httpClient.SendAsync(request, ct).ConfigureAwait(false);
        }, cancellationToken).ConfigureAwait(false);

        // The response body is only logged. The exception carries just the status code.
        if (!response.IsSuccessStatusCode)
        {
            var error = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            _logger.LogError("Admin API client registration failed: {Status} - {Error}", response.StatusCode, error);
            throw new InvalidOperationException($"Client registration via Admin API failed: {response.StatusCode}");
        }

        _logger.LogInformation("OAuth client registered via Admin API: {ClientId} for tenant {TenantId}", clientId, tenantId);

        // Return client with credentials
        return new OAuthClient
        {
            ClientId = clientId,
            ClientSecret = clientSecret,
            RedirectUris = redirectUris
        };
    }

    /// <summary>
    /// Generate a cryptographically secure client secret.
    /// </summary>
    private static string GenerateClientSecret()
    {
        var bytes = new byte[32];
        RandomNumberGenerator.Fill(bytes);
        // 32 random bytes give 44 Base64 characters, one of them '=' padding. Trimming the padding
        // leaves 43 characters, and swapping '+' and '/' for '-' and '_' gives the URL-safe Base64
        // alphabet.
        return Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }

    /// <summary>
    /// Gets OAuth client credentials from Vault for the specified tenant.
    /// Returns null if client has not been registered.
    /// </summary>
    public async Task<OAuthClient?> GetClientAsync(string tenantId, CancellationToken cancellationToken = default)
    {
        string vaultPath = $"tenants/{tenantId}/oauth/client";
        OAuthClient? client = await _secretProvider.GetSecretAsync<OAuthClient>(vaultPath, cancellationToken)
            .ConfigureAwait(false);

        // A missing client is logged at debug level and returned as null, not thrown.
        if (client is null)
        {
            _logger.LogDebug("No OAuth client registered for tenant {TenantId}", tenantId);
        }

        return client;
    }

    /// <summary>
    /// Revokes OAuth client registration for tenant with bi-directional sync.
    /// 1. Deletes client from Keycloak via Admin API
    /// 2. Removes credentials from Vault
    /// </summary>
    public async Task RevokeClientAsync(string tenantId, CancellationToken cancellationToken = default)
    {
        string vaultPath = $"tenants/{tenantId}/oauth/client";
        OAuthClient? client = await _secretProvider.GetSecretAsync<OAuthClient>(vaultPath, cancellationToken)
            .ConfigureAwait(false);

        if (client is null)
        {
            _logger.LogWarning("No OAuth client found for tenant {TenantId}", tenantId);
            // With no stored client there is no clientId to look up, so Keycloak is not called at
            // all.
            return;
        }

        // Delete from Keycloak via Admin API
        bool keycloakDeleted = false;
        // The try covers getting the token, the lookup and the delete. Any exception leaves
        // keycloakDeleted false, so the stored secret is kept.
        try
        {
            var adminToken = await _connectionFactory.GetAdminTokenAsync(cancellationToken).ConfigureAwait(false);
            var realm = _connectionFactory.GetRealm();
            var baseUrl = _connectionFactory.GetBaseUrl();

            // Find client by clientId
            var clientsUrl = $"{baseUrl}/admin/realms/{realm}/clients?clientId={client.ClientId}";
            // Keycloak's delete endpoint needs the client's internal id, not its clientId. This
            // GET filtered by clientId returns an array of client representations that holds that
            // id.
            var listResponse = await _connectionFactory.ExecuteWithResilienceAsync(async (httpClient, ct) =>
            {
                var request = new HttpRequestMessage(HttpMethod.Get, clientsUrl);
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", adminToken);
                return await httpClient.SendAsync(request, ct).ConfigureAwait(false);
            }, cancellationToken).ConfigureAwait(false);

            // A failed lookup leaves keycloakDeleted false, so nothing is deleted on either side.
            if (listResponse.IsSuccessStatusCode)
            {
                // The body is read as raw JsonElements with default options, so only the "id"
                // property of the first match is used.
                var clients = JsonSerializer.Deserialize<JsonElement[]>(await listResponse.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false));
                // An empty array means Keycloak has no such client. The else branch counts that as
                // already deleted, so the stored record can still be removed.
                if (clients != null && clients.Length > 0)
                {
                    var clientInternalId = clients[0].GetProperty("id").GetString();
                    var deleteUrl = $"{baseUrl}/admin/realms/{realm}/clients/{clientInternalId}";
                    var deleteResponse = await _connectionFactory.ExecuteWithResilienceAsync(async (httpClient, ct) =>
                    {
                        var request = new HttpRequestMessage(HttpMethod.Delete, deleteUrl);
                        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", adminToken);
                        return await httpClient.SendAsync(request, ct).ConfigureAwait(false);
                    }, cancellationToken).ConfigureAwait(false);

                    // A non-success status on the delete leaves keycloakDeleted false without
                    // throwing.
                    if (deleteResponse.IsSuccessStatusCode)
                    {
                        keycloakDeleted = true;
                        _logger.LogInformation("OAuth client {ClientId} deleted for tenant {TenantId}", client.ClientId, tenantId);
                    }
                }
                else
                {
                    // Client not found in Keycloak — treat as already deleted, safe to remove from Vault
                    keycloakDeleted = true;
                }
            }
        }
        catch (Exception ex)
        {
            // Cancellation exceptions are caught here too, so a cancelled revoke is logged as an
            // error and keeps the stored record.
            _logger.LogError(ex, "Error deleting OAuth client {ClientId}", client.ClientId);
        }

        // Delete from Vault only when the client is gone from Keycloak
        if (keycloakDeleted)
        {
            // This is the only path that removes the stored credentials, and it runs only after
            // Keycloak deleted the client or reported none.
            await _secretProvider.DeleteSecretAsync(vaultPath, cancellationToken).ConfigureAwait(false);
            _logger.LogInformation("OAuth client credentials removed from Vault for tenant {TenantId}", tenantId);
        }
        else
        {
            // The record is kept, so a later RevokeClientAsync call finds it and tries the
            // Keycloak deletion again.
            _logger.LogWarning("Keycloak client deletion failed for tenant {TenantId} — retaining Vault record to allow retry", tenantId);
        }
    }
}
