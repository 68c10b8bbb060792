namespace ValraVan.Media.Abstractions;

/// <param name="AssetId">Media-asset identifier.</param>
/// <param name="ContentHash">Content hash of the asset.</param>
public sealed record MediaAssetRef(Guid AssetId, string ContentHash);

/// <param name="UploadUrl">Staging upload URL.</param>
/// <param name="StagingObjectName">Name of the staging object the upload is written to.</param>
public sealed record MediaUploadTicket(string UploadUrl, string StagingObjectName);

/// <param name="Id">Asset identifier also carried by <see cref="MediaAssetRef"/>.</param>
/// <param name="ContentHash">Content hash of the asset.</param>
/// <param name="ContentType">Media type of the asset.</param>
/// <param name="ByteSize">Media byte size.</param>
/// <param name="AltText">Optional description text.</param>
/// <param name="AltTextStatus">Accessibility status of the description text.</param>
public sealed record MediaAsset(
    Guid Id,
    string ContentHash,
    string ContentType,
    long ByteSize,
    string? AltText,
    string AltTextStatus);
