namespace ValraVan.Storage.Abstractions
{
    /// <summary>
    /// Thrown when a connection to a storage provider cannot be established or is lost.
    /// </summary>
    public class StorageConnectionException : InfrastructureException
    {
        /// <summary>
        /// Gets the name or identifier of the service that failed to connect.
        /// </summary>
        public string? ServiceName { get; }

        /// <summary>
        /// Gets the connection string or endpoint URL that was used.
        /// </summary>
        public string? Endpoint { get; }
        /// <summary>
        /// Gets a value indicating whether the connection attempt timed out.
        /// </summary>
        public bool IsTimeout { get; }

        /// <summary>
        /// Message-only forms leave ServiceName and Endpoint null and IsTimeout false.
        /// </summary>
        public StorageConnectionException(string message) : base(message)
        {
        }

        /// <summary>
        /// isTimeout only changes the wording: service "cache" and endpoint "host:1" give
        /// "Connection to cache at 'host:1' timed out." when true.
        /// </summary>
        public StorageConnectionException(string serviceName, string endpoint, bool isTimeout = false) 
            : base(isTimeout ? $"Connection to {serviceName} at '{endpoint}' timed out." : $"Failed to connect to {serviceName} at '{endpoint}'.")
        {
            ServiceName = serviceName;
            Endpoint = endpoint;
            IsTimeout = isTimeout;
        }

        public StorageConnectionException(string message, Exception innerException) : base(message, innerException)
        {
        }

        /// <summary>
        /// Same message rules as the overload above, keeping the underlying error as
        /// InnerException.
        /// </summary>
        public StorageConnectionException(string serviceName, string endpoint, Exception innerException, bool isTimeout = false) 
            : base(isTimeout ? $"Connection to {serviceName} at '{endpoint}' timed out." : $"Failed to connect to {serviceName} at '{endpoint}'.", innerException)
        {
            ServiceName = serviceName;
            Endpoint = endpoint;
            IsTimeout = isTimeout;
        }
    }
}
