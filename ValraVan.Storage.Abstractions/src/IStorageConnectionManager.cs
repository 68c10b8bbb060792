/*
 * Describes a named storage connection by its provider type. It reports the connection status and
 * the time of the last health check, runs a health check on demand, and supports both sync and
 * async disposal.
 */
using ValraVan.SharedKernel;

namespace ValraVan.Storage.Abstractions;

public interface IStorageConnectionManager : IDisposable, IAsyncDisposable
{
    ConnectionStatus Status { get; }
    DateTime? LastHealthCheck { get; }
    Task<HealthCheckResult> CheckHealthAsync(CancellationToken cancellationToken = default);
    string ConnectionName { get; }
    string ProviderType { get; }
}
