/*
 * Keeps each tenant's OAuth app settings as one secret per tenant and provider, all addressed
 * through Path, which rejects blank tenant or provider values. GetAsync reads a secret and treats
 * a value with a blank ClientId as missing. ListAsync calls GetAsync once for each name in
 * OAuthProviders.Known and summarizes only the providers that are found.
 */
using ValraVan.Plugin.Abstractions.OAuth;
using ValraVan.Configuration.Abstractions;
using Microsoft.Extensions.Logging;

namespace ValraVan.Plugin.Host.OAuth;

/// <summary>
/// Tenant OAuth app store over <see cref="ISecretProvider"/>, keyed by SECRET PATH not secret
/// name so the embedded list's <c>:</c> delimiters stay out of any delimiter-mapping provider
/// (the secret name is already the tenant, so the value carries no tenant field).
/// </summary>
public sealed class SecretTenantOAuthProviderStore : ITenantOAuthProviderStore
{
    private ISecretProvider _secrets;
    private ILogger<SecretTenantOAuthProviderStore> _logger;

    public SecretTenantOAuthProviderStore(ISecretProvider secrets, ILogger<SecretTenantOAuthProviderStore> logger)
    {
        _secrets = secrets;
        _logger = logger;
    }

    public async Task<TenantOAuthProvider?> GetAsync(string tenantId, string provider, CancellationToken ct = default)
    {
        var value = await _secrets.GetSecretAsync<TenantOAuthProvider>(Path(tenantId, provider), ct).ConfigureAwait(false);
        // A value whose ClientId is null or whitespace is returned as null, the same as a missing
        // secret, which matches the ClientId check in SetAsync.
        return value is null || string.IsNullOrWhiteSpace(value.ClientId) ? null : value;
    }

    public async Task<IReadOnlyList<TenantOAuthProviderSummary>> ListAsync(string tenantId, CancellationToken ct = default)
    {
        var found = new List<TenantOAuthProviderSummary>();
        // Reads run one after another. A provider stored under a name outside this known set never
        // appears in the list.
        foreach (var provider in OAuthProviders.Known)
        {
            var value = await GetAsync(tenantId, provider, ct).ConfigureAwait(false);
            if (value is not null)
            {
                found.Add(new TenantOAuthProviderSummary(
                    provider, value.ClientId, value.Tenant, !string.IsNullOrWhiteSpace(value.ClientSecret)));
            }
        }
        return found;
    }

    public async Task SetAsync(string tenantId, string provider, TenantOAuthProvider value, CancellationToken ct = default)
    {
        // A blank ClientId is rejected before anything is written, so GetAsync would never hide a
        // value this method stored.
        ArgumentException.ThrowIfNullOrWhiteSpace(value.ClientId);
        await _secrets.SetSecretAsync(Path(tenantId, provider), value, ct).ConfigureAwait(false);
        _logger.LogInformation(
            "OAuth provider {Provider} configured for tenant {TenantId} (client {ClientId})",
            provider, tenantId, value.ClientId);
    }

    public async Task DeleteAsync(string tenantId, string provider, CancellationToken ct = default)
    {
        await _secrets.DeleteSecretAsync(Path(tenantId, provider), ct).ConfigureAwait(false);
        _logger.LogInformation("OAuth provider {Provider} cleared for tenant {TenantId}", provider, tenantId);
    }

    private static string Path(string tenantId, string provider)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(tenantId);
        ArgumentException.ThrowIfNullOrWhiteSpace(provider);
        // Only the provider is lowercased, so "Google" and "google" share a path; for tenant "t1"
        // and "Google" the path is tenants/t1/plugin-oauth/google.
        return $"tenants/{tenantId}/plugin-oauth/{provider.ToLowerInvariant()}";
    }
}
