/*
 * Creates the single named "Keycloak" HttpClient and pairs it with a Keycloak resilience policy
 * and an admin-token cache. Callers pass their requests to ExecuteWithResilienceAsync, which hands
 * that shared client to the operation under the policy. GetAdminTokenAsync asks the cache for a
 * token and gives it a delegate that posts a password grant to the admin realm's token endpoint.
 * Both the base URL and the realm are cut from the configured Authority, and the health check
 * reports Keycloak healthy only when that token request succeeds.
 */
using System.Diagnostics;
using System.Net.Http.Json;
using ValraVan.SharedKernel;
using ValraVan.Identity.Keycloak;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace ValraVan.Identity.Keycloak.Infrastructure;

/// <summary>
/// Provides typed HTTP clients and resilience for Keycloak connectivity.
/// </summary>
public class KeycloakConnectionFactory : IKeycloakConnectionFactory
{
    private readonly HttpClient _httpClient;
    private readonly KeycloakResiliencePolicy _resiliencePolicy;
    private readonly KeycloakAdminTokenCache _tokenCache;
    private readonly KeycloakOptions _options;
    private readonly ILogger<KeycloakConnectionFactory> _logger;

    public KeycloakConnectionFactory(
        IHttpClientFactory httpClientFactory,
        IOptions<KeycloakOptions> options,
        KeycloakAdminTokenCache tokenCache,
        ILogger<KeycloakConnectionFactory> logger,
        ILogger<KeycloakResiliencePolicy> resilienceLogger)
    {
        _options = options.Value;
        _logger = logger;
        _tokenCache = tokenCache;
        // Validate runs before any client or policy is built, so a configuration it rejects stops
        // construction early.
        _options.Validate();

        _httpClient = httpClientFactory?.CreateClient("Keycloak")
            ?? throw new ArgumentNullException(nameof(httpClientFactory));
        // This fixed 30-second client timeout is set here on its own and is not taken from the
        // TimeoutSeconds value in the resilience options.
        _httpClient.Timeout = TimeSpan.FromSeconds(30);

        _resiliencePolicy = new KeycloakResiliencePolicy(_options.Resilience, resilienceLogger);

        _logger.LogInformation("Keycloak connection factory initialized: {Authority}", _options.Authority);
    }

    public HttpClient GetHttpClient()
    {
        return _httpClient;
    }

    public async Task<TResult> ExecuteWithResilienceAsync<TResult>(
        Func<HttpClient, CancellationToken, Task<TResult>> operation,
        CancellationToken cancellationToken = default)
    {
        // The shared client is captured by the lambda, so every attempt the policy makes runs the
        // operation against the same HttpClient, using the token that the policy passes in.
        return await _resiliencePolicy.ExecuteAsync(
            async ct => await operation(_httpClient, ct).ConfigureAwait(false),
            cancellationToken).ConfigureAwait(false);
    }

    public async Task<string> GetAdminTokenAsync(CancellationToken cancellationToken = default)
    {
        // The cache receives this delegate, which returns the access token together with its
        // lifetime in seconds, read from expires_in.
        return await _tokenCache.GetOrRefreshAsync(async ct =>
        {
            var baseUrl = GetBaseUrl();
            var adminRealm = _options.AdminRealm ?? "master";
            var url = $"{baseUrl}/realms/{adminRealm}/protocol/openid-connect/token";

            var form = new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["client_id"] = "admin-cli",
                ["username"] = _options.AdminUser ?? throw new InvalidOperationException(
                    "Keycloak admin token requested but Keycloak:AdminUser is not configured. " +
                    "Set Keycloak__AdminUsername + Keycloak__AdminPassword (master-realm admin) on the API process."),
                ["password"] = _options.AdminPassword ?? throw new InvalidOperationException(
                    "Keycloak admin token requested but Keycloak:AdminPassword is not configured."),
                ["grant_type"] = "password"
            });

            // This post goes straight through the client and not through the resilience policy.
            var response = await _httpClient.PostAsync(url, form, ct).ConfigureAwait(false);
            // A non-success status throws here, and the health check turns that exception into an
            // unhealthy result.
            response.EnsureSuccessStatusCode();

            var token = await response.Content.ReadFromJsonAsync<System.Text.Json.JsonElement>(ct).ConfigureAwait(false);
            var accessToken = token.GetProperty("access_token").GetString()
                ?? throw new InvalidOperationException("No access_token");
            var expiresIn = token.GetProperty("expires_in").GetInt32();

            return (accessToken, expiresIn);
        }, cancellationToken).ConfigureAwait(false);
    }

    public async Task<HealthCheckResult> CheckHealthAsync(CancellationToken cancellationToken = default)
    {
        var stopwatch = Stopwatch.StartNew();
        try
        {
            // The token itself is discarded, because success alone counts as healthy. Any
            // exception, including cancellation, is reported as unhealthy, with its message.
            await GetAdminTokenAsync(cancellationToken).ConfigureAwait(false);
            stopwatch.Stop();

            return new HealthCheckResult
            {
                IsHealthy = true,
                Message = "Keycloak is healthy and admin credentials are valid",
                ResponseTime = stopwatch.Elapsed
            };
        }
        catch (Exception ex)
        {
            stopwatch.Stop();
            return new HealthCheckResult
            {
                IsHealthy = false,
                Message = $"Keycloak health check failed: {ex.Message}",
                ResponseTime = stopwatch.Elapsed
            };
        }
    }

    public string GetBaseUrl()
    {
        var authority = _options.Authority.TrimEnd('/');
        var realmsIndex = authority.IndexOf("/realms/", StringComparison.Ordinal);
        if (realmsIndex > 0)
        {
            return authority.Substring(0, realmsIndex);
        }

        return authority;
    }

    public string GetRealm()
    {
        var parts = _options.Authority.TrimEnd('/').Split('/');
        return parts[^1];
    }

    public void Dispose()
    {
        // Nothing is released here, since the client was obtained from IHttpClientFactory.
        GC.SuppressFinalize(this);
    }
}
