/*
 * Immutable metadata for one attachment, including its size in bytes and download URL.
 */
namespace ValraVan.UI.Abstractions.Models;

public sealed record UiFocusAttachmentInfo(
    string Name,
    string ContentType,
    long SizeBytes,
    DateTime CreatedAtUtc,
    string DownloadUrl);
