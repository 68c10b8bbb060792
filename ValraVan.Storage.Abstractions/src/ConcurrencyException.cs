namespace ValraVan.Storage.Abstractions
{
    /// <summary>
    /// Derives directly from StorageException, so handlers catching InfrastructureException do not
    /// catch it.
    /// </summary>
    public class ConcurrencyException : StorageException
    {
        /// <summary>
        /// Gets the type of entity that failed the concurrency check.
        /// </summary>
        public string? EntityType { get; }

        /// <summary>
        /// Gets the identifier of the entity that failed the concurrency check.
        /// </summary>
        public string? EntityId { get; }

        /// <summary>
        /// Gets the version number that was expected.
        /// </summary>
        public long? ExpectedVersion { get; }

        /// <summary>
        /// Gets the version number that was actually found in the database.
        /// </summary>
        public long? ActualVersion { get; }

        /// <summary>
        /// Leaves EntityType, EntityId and both versions null.
        /// </summary>
        public ConcurrencyException(string message) : base(message) { }

        /// <summary>
        /// Only this constructor fills the detail properties; e.g. expected 3, found 5 gives
        /// "Expected version 3, but found 5."
        /// </summary>
        public ConcurrencyException(string entityType, string entityId, long expectedVersion, long actualVersion)
            : base($"Concurrency conflict for {entityType} with ID '{entityId}'. Expected version {expectedVersion}, but found {actualVersion}.")
        {
            EntityType = entityType;
            EntityId = entityId;
            ExpectedVersion = expectedVersion;
            ActualVersion = actualVersion;
        }

        public ConcurrencyException(string message, Exception innerException) : base(message, innerException) { }
    }
}
