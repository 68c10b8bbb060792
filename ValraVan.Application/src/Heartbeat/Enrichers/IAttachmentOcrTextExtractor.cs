using ValraVan.Application.Heartbeat.Models;

namespace ValraVan.Application.Heartbeat.Enrichers;

/// <summary>
/// Extracts bounded text from inbox screenshot attachments when attachment bytes are
/// stored locally. Inline base64 payloads are never echoed directly into Experience.
/// </summary>
public interface IAttachmentOcrTextExtractor
{
    /// <summary>
    /// Returns null when there is no locally stored attachment text to extract.
    /// </summary>
    Task<string?> ExtractAsync(SystemEvent evt, CancellationToken ct);
}
