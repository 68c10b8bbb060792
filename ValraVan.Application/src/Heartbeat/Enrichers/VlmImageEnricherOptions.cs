namespace ValraVan.Application.Heartbeat.Enrichers;

/// <summary>
/// Tuning for <see cref="VlmImageEnricher"/>.
/// </summary>
public sealed class VlmImageEnricherOptions
{
    /// <summary>Master switch. Default: <c>true</c> — same pattern as Whisper enricher.</summary>
    public bool Enabled { get; set; } = true;

    /// <summary>
    /// Maximum number of IMAGE attachments to analyze per event. If an event carries
    /// more images than this cap, only the first <c>MaxImages</c> are processed (in
    /// list order). Default 4 — covers the typical "few screenshots" case without
    /// blowing up the VLM cost on spam-attachment events.
    /// </summary>
    public int MaxImages { get; set; } = 4;

    /// <summary>
    /// Per-image VLM call timeout in seconds. Bounded so a stuck VLM instance can't
    /// stall the channel forever; the enricher falls back to the label on timeout.
    /// Default 25s — VLM is heavier than Whisper and can take longer on dense images.
    /// </summary>
    public int PerImageTimeoutSeconds { get; set; } = 25;

    /// <summary>
    /// Hard ceiling on the VLM-generated description text per image before
    /// truncation. Keeps the prompt budget sane even when the VLM ignores its own
    /// "keep it short" instruction. Default 600 chars.
    /// </summary>
    public int MaxCharsPerImage { get; set; } = 600;

    /// <summary>
    /// Upper bound on tokens the VLM generates per image. Default 200.
    /// </summary>
    public int MaxTokensPerImage { get; set; } = 200;

    /// <summary>
    /// Prompt used for every image analysis. Kept neutral on purpose: the goal is
    /// a concise factual text-context for the LLM downstream, not subjective
    /// aesthetics. Operators can override for domain-specific cases.
    /// </summary>
    public string Prompt { get; set; } = "Describe this image in 1-2 sentences. " +
        "Focus on: visible text, error messages, stack traces, dashboards/graphs, UI state. " +
        "Skip aesthetic details. Be factual.";
}
