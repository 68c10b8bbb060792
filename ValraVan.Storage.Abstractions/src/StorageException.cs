/*
 * Root exception for storage errors; concurrency and infrastructure exceptions derive from it.
 */
namespace ValraVan.Storage.Abstractions
{
    public class StorageException : Exception
    {
        public StorageException(string message) : base(message) { }
        public StorageException(string message, Exception innerException) : base(message, innerException) { }
    }
}
