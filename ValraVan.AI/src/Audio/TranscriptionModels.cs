namespace ValraVan.AI.Audio;

/// <summary>Per-call overrides for an <see cref="IAudioTranscriber"/>.</summary>
/// <param name="Language">Spoken language hint (e.g. "en"); null lets the model detect it.</param>
/// <param name="Prompt">Text that primes the model (names, vocabulary).</param>
/// <param name="Model">Model to use instead of the transcriber's default.</param>
/// <param name="ResponseFormat">Wire format asked of the server; null for the transcriber's own.</param>
/// <param name="SourceContentType">Media type of the audio bytes (e.g. "audio/ogg").</param>
public sealed record TranscriptionOptions(
    string? Language = null,
    string? Prompt = null,
    string? Model = null,
    string? ResponseFormat = null,
    string? SourceContentType = null);

/// <summary>Text transcribed from audio, with the model used and what it detected.</summary>
public sealed record TranscriptionResult(
    string Text,
    string Model,
    string? Language,
    double? DurationSeconds);
