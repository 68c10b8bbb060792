/*
 * Fetches an issuer's OpenID Connect discovery document, checks that it names authorization, token
 * and JWKS endpoints, and caches the parsed OidcMetadata in IMemoryCache under a key built from
 * the issuer URL. HTTP failures are wrapped in InvalidOperationException. Metadata that is missing
 * an endpoint also fails with InvalidOperationException.
 */
using System;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using ValraVan.Identity.Abstractions;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;

namespace ValraVan.Identity.Keycloak;

/// <summary>
/// Keycloak OIDC Discovery Service.
/// </summary>
public class KeycloakOidcDiscovery : IOidcDiscovery
{
    /// <summary>
    /// Property matching only ignores case. No naming policy is set.
    /// </summary>
    private static readonly JsonSerializerOptions s_caseInsensitiveOptions = new()
    {
        PropertyNameCaseInsensitive = true
    };

    private static readonly TimeSpan CacheDuration = TimeSpan.FromHours(24);

    private readonly HttpClient _httpClient;
    private readonly IMemoryCache _cache;
    private readonly ILogger<KeycloakOidcDiscovery> _logger;

    public KeycloakOidcDiscovery(
        HttpClient httpClient,
        IMemoryCache memoryCache,
        ILogger<KeycloakOidcDiscovery> logger)
    {
        _httpClient = httpClient;
        _cache = memoryCache;
        _logger = logger;
    }

    /// <summary>
    /// Discover OIDC endpoints from issuer URL.
    /// Fetches and caches metadata from issuer/.well-known/openid-configuration.
    /// </summary>
    public async Task<OidcMetadata> DiscoverAsync(string issuerUrl, CancellationToken cancellationToken = default)
    {
        return await _cache.GetOrCreateAsync($"oidc:{issuerUrl}", async entry =>
        {
            // Absolute expiry, so an entry is refetched 24 hours after it was created, however
            // often it is read.
            entry.AbsoluteExpirationRelativeToNow = CacheDuration;

            var wellKnownUrl = issuerUrl.TrimEnd('/') + "/.well-known/openid-configuration";

            _logger.LogInformation("Discovering OIDC metadata from {Url}", wellKnownUrl);

            try
            {
                var response = await _httpClient.GetAsync(wellKnownUrl, cancellationToken).ConfigureAwait(false);
                // A non-success status throws HttpRequestException, which the catch below wraps.
                response.EnsureSuccessStatusCode();

                var json = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
                var metadata = JsonSerializer.Deserialize<OidcMetadata>(json, s_caseInsensitiveOptions);

                // Deserialize returns null when the body is the JSON literal null.
                if (metadata is null)
                {
                    throw new InvalidOperationException($"Failed to deserialize OIDC metadata from {wellKnownUrl}");
                }

                // Validate required endpoints
                if (string.IsNullOrEmpty(metadata.AuthorizationEndpoint))
                {
                    // These checks throw InvalidOperationException, not HttpRequestException, so
                    // they pass the catch below unwrapped. The registration endpoint is optional
                    // and is only logged.
                    throw new InvalidOperationException("OIDC metadata missing authorization_endpoint");
                }

                if (string.IsNullOrEmpty(metadata.TokenEndpoint))
                {
                    throw new InvalidOperationException("OIDC metadata missing token_endpoint");
                }

                if (string.IsNullOrEmpty(metadata.JwksUri))
                {
                    throw new InvalidOperationException("OIDC metadata missing jwks_uri");
                }

                _logger.LogInformation(
                    "OIDC discovery successful for {Issuer}. Cached for {Duration}",
                    metadata.Issuer, CacheDuration);

                _logger.LogDebug("  Authorization: {Auth}", metadata.AuthorizationEndpoint);
                _logger.LogDebug("  Token: {Token}", metadata.TokenEndpoint);
                _logger.LogDebug("  JWKS: {Jwks}", metadata.JwksUri);
                _logger.LogDebug("  Registration: {Reg}", metadata.RegistrationEndpoint ?? "N/A");

                return metadata;
            }
            catch (HttpRequestException ex)
            {
                // Only HTTP errors are wrapped here. A JsonException from a malformed body
                // propagates unchanged.
                _logger.LogError(ex, "Failed to discover OIDC metadata from {Url}", wellKnownUrl);
                throw new InvalidOperationException($"OIDC discovery failed for {issuerUrl}", ex);
            }
        }).ConfigureAwait(false) ?? throw new InvalidOperationException($"Failed to retrieve OIDC metadata for {issuerUrl}");
    }
}
