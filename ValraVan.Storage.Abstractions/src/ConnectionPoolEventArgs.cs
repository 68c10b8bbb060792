namespace ValraVan.Storage.Abstractions;

using ValraVan.SharedKernel;

/// <summary>
/// Event args for when the connection pool is exhausted.
/// </summary>
public class ConnectionPoolExhaustedEventArgs : StorageInfrastructureEventArgs
{
    /// <summary>
    /// Gets the pool size.
    /// </summary>
    public int PoolSize { get; init; }

    /// <summary>
    /// Gets the number of waiting requests.
    /// </summary>
    public int WaitingRequests { get; init; }

    /// <summary>
    /// Gets the wait time before exhaustion.
    /// </summary>
    public TimeSpan WaitTime { get; init; }
}

/// <summary>
/// Event args for when a connection is acquired.
/// </summary>
public class ConnectionAcquiredEventArgs : StorageInfrastructureEventArgs
{
    /// <summary>
    /// Gets the acquisition time.
    /// </summary>
    public TimeSpan AcquisitionTime { get; init; }

    /// <summary>
    /// Gets the number of available connections.
    /// </summary>
    public int AvailableConnections { get; init; }
}

/// <summary>
/// Event args for when a connection is released.
/// </summary>
public class ConnectionReleasedEventArgs : StorageInfrastructureEventArgs
{
    /// <summary>
    /// Gets the duration the connection was held.
    /// </summary>
    public TimeSpan ConnectionHeldDuration { get; init; }

    /// <summary>
    /// Gets the number of available connections.
    /// </summary>
    public int AvailableConnections { get; init; }
}
