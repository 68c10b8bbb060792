namespace ValraVan.Storage.Abstractions;

/// <summary>
/// Exception thrown when a requested entity is not found in storage.
/// </summary>
public class EntityNotFoundException : StorageException
{
    /// <summary>
    /// Gets the type of the entity that was not found.
    /// </summary>
    public string EntityType { get; }

    /// <summary>
    /// Gets the ID of the entity that was not found.
    /// </summary>
    public string EntityId { get; }

    /// <summary>
    /// Initializes a new instance of the EntityNotFoundException class.
    /// </summary>
    /// <param name="entityType">The type of the entity.</param>
    /// <param name="entityId">The ID of the entity.</param>
    public EntityNotFoundException(string entityType, string entityId)
        : base($"{entityType} with ID '{entityId}' not found")
    {
        // Both values are kept unchanged for callers that need the type and ID without parsing the
        // message, which interpolates them and turns null into an empty segment.
        EntityType = entityType;
        EntityId = entityId;
    }
}

/// <summary>
/// Exception thrown when trying to create an entity that already exists.
/// </summary>
public class DuplicateEntityException : StorageException
{
    /// <summary>
    /// Gets the type of the duplicate entity.
    /// </summary>
    public string EntityType { get; }

    /// <summary>
    /// Gets the ID of the duplicate entity.
    /// </summary>
    public string EntityId { get; }

    /// <summary>
    /// Initializes a new instance of the DuplicateEntityException class.
    /// </summary>
    /// <param name="entityType">The type of the entity.</param>
    /// <param name="entityId">The ID of the entity.</param>
    public DuplicateEntityException(string entityType, string entityId)
        : base($"{entityType} with ID '{entityId}' already exists")
    {
        // Stored as given, like EntityNotFoundException, so handlers can map a duplicate create to
        // a conflict by type and ID.
        EntityType = entityType;
        EntityId = entityId;
    }
}

/// <summary>
/// Exception thrown when there's a blob storage operation error.
/// </summary>
public class BlobStorageException : StorageException
{
    /// <summary>
    /// Gets the bucket name involved.
    /// </summary>
    public string? BucketName { get; }

    /// <summary>
    /// Gets the object name involved.
    /// </summary>
    public string? ObjectName { get; }

    /// <summary>
    /// Initializes a new instance of the BlobStorageException class.
    /// </summary>
    /// <param name="message">The error message.</param>
    /// <param name="bucketName">The bucket name.</param>
    /// <param name="objectName">The object name.</param>
    public BlobStorageException(string message, string? bucketName = null, string? objectName = null)
        : base(message)
    {
        // Bucket and object names are optional; null means the error is not tied to a specific
        // bucket or object.
        BucketName = bucketName;
        ObjectName = objectName;
    }

    /// <summary>
    /// Initializes a new instance of the BlobStorageException class.
    /// </summary>
    /// <param name="message">The error message.</param>
    /// <param name="innerException">The inner exception.</param>
    /// <param name="bucketName">The bucket name.</param>
    /// <param name="objectName">The object name.</param>
    public BlobStorageException(string message, Exception innerException, string? bucketName = null, string? objectName = null)
        : base(message, innerException)
    {
        // This overload keeps the provider exception as InnerException while carrying the same
        // optional bucket and object names.
        BucketName = bucketName;
        ObjectName = objectName;
    }
}
