namespace ValraVan.Application.Heartbeat.Enrichers;

/// <summary>
/// Tuning for <see cref="WhisperAudioEnricher"/>.
/// </summary>
public sealed class WhisperAudioEnricherOptions
{
    /// <summary>Master switch. Default: <c>true</c>.</summary>
    public bool Enabled { get; set; } = true;

    /// <summary>
    /// Maximum number of AUDIO attachments to transcribe per event. If an event
    /// carries more clips than this cap, only the first <c>MaxClips</c> are
    /// processed (in list order). Default 2 — typical voice-note UX.
    /// </summary>
    public int MaxClips { get; set; } = 2;

    /// <summary>
    /// Per-clip transcription timeout in seconds. Bounded so a stuck Whisper
    /// provider can't stall the channel forever; falls back to the label-only
    /// emission on timeout. Default 45s.
    /// </summary>
    public int PerClipTimeoutSeconds { get; set; } = 45;

    /// <summary>
    /// Hard ceiling on chars emitted per transcript before truncation. Keeps the
    /// prompt budget sane even if Whisper produces an unusually long chunk.
    /// Default 800 chars.
    /// </summary>
    public int MaxCharsPerClip { get; set; } = 800;

    /// <summary>
    /// Optional Whisper language hint (e.g. <c>"en"</c>, <c>"es"</c>, <c>"fr"</c>).
    /// Forwarded to <c>TranscriptionOptions.Language</c>. <c>null</c> lets Whisper
    /// auto-detect — useful on multi-language channels but slightly slower.
    /// </summary>
    public string? Language { get; set; }
}
