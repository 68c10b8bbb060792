namespace ValraVan.Plugin.Abstractions.Services;

/// <summary>
/// Result of a single transcription attempt against a provider/model. The `Transcript` is
/// the text the caller persists; the other fields let the caller render
/// metadata ("via local Whisper (base)") or surface a specific error.
/// </summary>
public sealed record TranscriptionOutcome(
    bool Success,
    string? Transcript,
    TranscriptionFailureReason? FailureReason,
    string Model,
    string? DetectedLanguage,
    double? DurationSeconds);
