namespace ValraVan.Plugin.Abstractions.Services;

/// <summary>
/// Cross-cutting audio-to-text service. Plugin-agnostic; callers hold
/// only the interface.
/// </summary>
public interface ITranscriptionService
{
    /// <summary>
    /// Transcribe a single audio chunk described by <paramref name="request"/>.
    /// Returns a <see cref="TranscriptionOutcome"/> carrying the text on success
    /// or a failure reason on failure.
    /// </summary>
    Task<TranscriptionOutcome> TranscribeAsync(
        TranscriptionRequest request,
        CancellationToken ct = default);
}
