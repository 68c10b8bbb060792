namespace ValraVan.Plugin.Abstractions.Services;

/// <summary>
/// One audio chunk to transcribe. <see cref="KnownDurationSeconds"/> lets the service refuse an
/// over-long clip before calling a driver.
/// </summary>
public sealed record TranscriptionRequest(
    byte[] AudioBytes,
    string SourceContentType,
    double? KnownDurationSeconds = null,
    string? LanguageHint = null,
    string? Prompt = null);
