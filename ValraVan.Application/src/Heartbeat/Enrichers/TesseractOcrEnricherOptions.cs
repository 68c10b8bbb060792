namespace ValraVan.Application.Heartbeat.Enrichers;

/// <summary>
/// Tuning for <see cref="TesseractOcrEnricher"/>.
/// </summary>
public sealed class TesseractOcrEnricherOptions
{
    /// <summary>Master switch. Default: <c>true</c> (matches <see cref="VlmImageEnricherOptions.Enabled"/>).</summary>
    public bool Enabled { get; set; } = true;

    /// <summary>
    /// Maximum number of IMAGE attachments to OCR per event. If an event carries more
    /// images than this cap, only the first <c>MaxImages</c> are processed (in list
    /// order). Default 4 — same as the VLM enricher's cap.
    /// </summary>
    public int MaxImages { get; set; } = 4;

    /// <summary>
    /// Per-image OCR timeout in seconds. OCR is bounded so a slow image / large file
    /// shouldn't be able to stall the channel forever. Default 10s — shorter than the
    /// VLM enricher's 25s.
    /// </summary>
    public int PerImageTimeoutSeconds { get; set; } = 10;

    /// <summary>
    /// Hard ceiling on extracted text per image before truncation, so the output
    /// stays sane for downstream prompt assembly. Default 1200 chars.
    /// </summary>
    public int MaxCharsPerImage { get; set; } = 1200;

    /// <summary>
    /// Comma-separated OCR language list. Default <c>"eng"</c>.
    /// Operators with multi-language channels should set e.g. <c>"eng,fra,deu"</c>.
    /// </summary>
    public string Languages { get; set; } = "eng";
}
