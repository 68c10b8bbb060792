/*
 * Immutable attachment that carries its content as a string, with no update time.
 */
namespace ValraVan.Application.Abstractions.Focus;

public sealed record FocusAttachmentRecord(
    string Name,
    string ContentType,
    string Content,
    long SizeBytes,
    string CreatedBy,
    DateTime CreatedAtUtc);
