namespace ValraVan.Identity.Keycloak.Infrastructure;

using System.Net.Http;

using ValraVan.SharedKernel;

/// <summary>
/// Factory for creating Keycloak HTTP connections with resilience and configuration.
/// </summary>
public interface IKeycloakConnectionFactory : IDisposable
{
    /// <summary>
    /// Gets a configured HTTP client for Keycloak admin API.
    /// </summary>
    HttpClient GetHttpClient();

    /// <summary>
    /// Executes an operation with retry and circuit breaker policies.
    /// </summary>
    Task<TResult> ExecuteWithResilienceAsync<TResult>(
        Func<HttpClient, CancellationToken, Task<TResult>> operation,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets or refreshes the admin token with automatic caching.
    /// </summary>
    Task<string> GetAdminTokenAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Performs health check on Keycloak.
    /// </summary>
    Task<HealthCheckResult> CheckHealthAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets the base Keycloak URL.
    /// </summary>
    string GetBaseUrl();

    /// <summary>
    /// Gets the realm from the authority URL.
    /// </summary>
    string GetRealm();
}
