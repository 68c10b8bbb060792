namespace ValraVan.Application.Heartbeat.Enrichers;

/// <summary>
/// Tuning for <see cref="AttachmentOcrTextExtractor"/>.
/// </summary>
public sealed class AttachmentOcrTextExtractorOptions
{
    /// <summary>Master switch. Default: <c>true</c> — like <see cref="VlmImageEnricherOptions.Enabled"/>.</summary>
    public bool Enabled { get; set; } = true;

    /// <summary>
    /// Maximum number of IMAGE attachments to OCR per event. Default 4 — same as
    /// <see cref="VlmImageEnricherOptions.MaxImages"/> and
    /// <see cref="TesseractOcrEnricherOptions.MaxImages"/>.
    /// </summary>
    public int MaxImages { get; set; } = 4;

    /// <summary>
    /// Per-image download + OCR timeout in seconds (one combined linked-CTS window). Default
    /// 15s — less than <see cref="VlmImageEnricherOptions.PerImageTimeoutSeconds"/> (25s),
    /// since this path skips the VLM roundtrip.
    /// </summary>
    public int PerImageTimeoutSeconds { get; set; } = 15;

    /// <summary>
    /// Hard ceiling on extracted text per image before truncation — same role as
    /// <see cref="TesseractOcrEnricherOptions.MaxCharsPerImage"/>. Default 4000 chars.
    /// </summary>
    public int MaxCharsPerImage { get; set; } = 4000;

    /// <summary>
    /// Byte cap on the downloaded attachment body (Content-Length pre-check + streaming guard).
    /// Default 5 MiB.
    /// </summary>
    public long MaxBytes { get; set; } = 5L * 1024 * 1024;

    /// <summary>
    /// Comma-separated OCR language list. Default <c>"eng"</c>.
    /// </summary>
    public string Languages { get; set; } = "eng";
}
