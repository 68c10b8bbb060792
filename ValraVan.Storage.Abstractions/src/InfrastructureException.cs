/*
 * Base exception for infrastructure-level storage failures; the connection and transaction
 * exceptions derive from it.
 */
namespace ValraVan.Storage.Abstractions
{
    /// <summary>
    /// Base class for technical/infrastructure-level failures.
    /// </summary>
    public class InfrastructureException : StorageException
    {
        public InfrastructureException(string message) : base(message) { }
        public InfrastructureException(string message, Exception innerException) : base(message, innerException) { }
    }
}
