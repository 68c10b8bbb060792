using ValraVan.SharedKernel;

namespace ValraVan.Storage.Abstractions
{
    /// <summary>
    /// Base class for storage connection managers, providing the basic ceremony of
    /// health checking and resource cleanup for a persistent network connection.
    /// </summary>
    public abstract class StorageConnectionManagerBase : IStorageConnectionManager
    {
        private bool _disposed;

        /// <summary>
        /// Gets the name of the connection.
        /// </summary>
        public abstract string ConnectionName { get; }

        /// <summary>
        /// Gets the type of the storage provider (e.g., "Qdrant", "MongoDB").
        /// </summary>
        public abstract string ProviderType { get; }

        /// <summary>
        /// Gets the current status of the connection.
        /// </summary>
        public ConnectionStatus Status { get; protected set; }

        /// <summary>
        /// Gets the timestamp of the last health check.
        /// </summary>
        public DateTime? LastHealthCheck { get; protected set; }

        /// <summary>
        /// Checks the health of the storage connection.
        /// </summary>
        public abstract Task<HealthCheckResult> CheckHealthAsync(CancellationToken cancellationToken = default);

        /// <summary>
        /// The underlying client instance (e.g., IMongoClient, QdrantClient).
        /// </summary>
        protected abstract IDisposable Client { get; }

        /// <summary>
        /// Throws ObjectDisposedException once Dispose or DisposeAsync has run.
        /// </summary>
        protected void ThrowIfDisposed()
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
        }

        public void Dispose()
        {
            if (_disposed) return;
            // Set before disposing the client, so if Client.Dispose throws, a repeated call still
            // returns early instead of retrying.
            _disposed = true;
            // A null Client is allowed; there is then nothing to release.
            Client?.Dispose();
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// All cleanup happens synchronously in Dispose, so the returned task has already
        /// completed.
        /// </summary>
        public ValueTask DisposeAsync()
        {
            Dispose();
            GC.SuppressFinalize(this);
            return ValueTask.CompletedTask;
        }
    }
}
