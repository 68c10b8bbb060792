namespace ValraVan.Application.Abstractions.Models;

/// <summary>
/// Request to query or manage file attachments for a Focus.
/// Supports listing attachment metadata, resolving a specific file by name,
/// or removing a file.
///
/// Examples:
///   { "op": "LIST",    "focusKey": "phase_6" }
///   { "op": "GET",     "focusKey": "phase_6", "name": "phase_6_glossary.md" }
///   { "op": "DELETE",  "focusKey": "phase_6", "name": "phase_6_glossary.md" }
/// </summary>
/// <param name="Op">Operation: "LIST" (metadata), "GET" (single file content), or "DELETE" (remove file).</param>
/// <param name="FocusKey">Focus key identifying the disk folder that holds the attachments.</param>
/// <param name="Name">File name — required for "GET" and "DELETE". Ignored for "LIST".</param>
public record FocusAttachmentQueryRequest(
    string Op,
    string FocusKey,
    string? Name = null);

/// <summary>Lightweight file metadata returned as part of a "LIST" response.</summary>
/// <param name="Name">File name including extension.</param>
/// <param name="ContentType">Detected MIME content type.</param>
/// <param name="SizeBytes">File size in bytes.</param>
/// <param name="CreatedBy">Identity of the user who originally uploaded the file.</param>
/// <param name="CreatedAtUtc">UTC timestamp when the file was uploaded.</param>
/// <param name="DownloadUrl">Relative download URL pattern that the GUI can use directly.</param>
public record FocusAttachmentInfo(
    string Name,
    string ContentType,
    long SizeBytes,
    string CreatedBy,
    DateTime CreatedAtUtc,
    string DownloadUrl);

/// <summary>Response model for an attachment query — "LIST" fills the attachment metadata, "GET" returns file metadata plus extracted text.</summary>
public record FocusAttachmentQueryResponse(
    string Op,
    string FocusKey,
    List<FocusAttachmentInfo>? Attachments,
    string? Name,
    string? ContentType,
    string? Content,
    long DurationMs);
