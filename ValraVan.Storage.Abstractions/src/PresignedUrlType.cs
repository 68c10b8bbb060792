namespace ValraVan.Storage.Abstractions;

public enum PresignedUrlType
{
    /// <summary>
    /// Get allows reading the object; Put allows uploading it.
    /// </summary>
    Get,
    Put,
    /// <summary>Same as <see cref="Get"/>.</summary>
    Download = Get,
    /// <summary>Same as <see cref="Put"/>.</summary>
    Upload = Put
}
