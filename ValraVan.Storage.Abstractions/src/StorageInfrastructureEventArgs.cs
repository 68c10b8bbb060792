namespace ValraVan.Storage.Abstractions;

/// <summary>
/// Base of all storage infrastructure event args: which provider and connection raised the event,
/// plus free-form details.
/// </summary>
public abstract class StorageInfrastructureEventArgs : EventArgs
{
    /// <summary>Gets the provider type (e.g. "Qdrant", "PostgreSQL").</summary>
    public string ProviderType { get; init; } = string.Empty;

    /// <summary>Gets the connection name.</summary>
    public string ConnectionName { get; init; } = string.Empty;

    /// <summary>Gets provider-specific details of the event.</summary>
    public IDictionary<string, object> Metadata { get; init; } = new Dictionary<string, object>();
}
