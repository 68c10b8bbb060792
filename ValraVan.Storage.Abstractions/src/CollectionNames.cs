namespace ValraVan.Storage.Abstractions;

/// <summary>
/// Canonical collection name constants.
/// Use these instead of hardcoding strings to prevent bugs from typos or inconsistent names.
/// </summary>
public static class CollectionNames
{
    /// <summary>
    /// Collection name for storing individual experiences in the vector store.
    /// </summary>
    public const string Experiences = "experiences";
}
