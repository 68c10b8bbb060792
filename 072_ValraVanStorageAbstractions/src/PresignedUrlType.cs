namespace ValraVan.Storage.Abstractions;

public enum PresignedUrlType
{
    /// <summary>
    /// Get allows reading the object; Put allows uploading it.
    /// </summary>
    Get,
    Put
}
