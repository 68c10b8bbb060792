/*
 * Describes an attachment without its content; the update time may be null.
 */
namespace ValraVan.Application.Abstractions.Focus;

public sealed record FocusAttachmentMetadata(
    string Name,
    string ContentType,
    long SizeBytes,
    string CreatedBy,
    DateTime CreatedAtUtc,
    DateTime? UpdatedAtUtc);
