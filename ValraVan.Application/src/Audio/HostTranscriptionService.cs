/*
 * Guards an optional audio transcription driver and turns every result into a TranscriptionOutcome
 * instead of an exception. Checks run in order: a driver must be registered, the byte length must
 * not exceed MaxBytes, and a known duration must not exceed MaxDurationSeconds; only then is the
 * driver called. A blank transcript becomes UnsupportedFormat, a thrown exception
 * TranscriberError, and a success carries the trimmed text with the driver's model, language and
 * duration. The options class at the end of this file supplies the caps, while the driver gets a
 * separate options record from the audio namespace.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using ValraVan.AI.Audio;
using ValraVan.Plugin.Abstractions.Services;

namespace ValraVan.Application.Audio;

/// <summary>
/// Host-side <see cref="ITranscriptionService"/>. Resolves the optional
/// <see cref="IAudioTranscriber"/> driver, enforces size/duration caps, and wraps every transcriber
/// failure into a typed <see cref="TranscriptionOutcome"/>.
/// </summary>
public sealed class HostTranscriptionService : ITranscriptionService
{
    private readonly IAudioTranscriber? _driver;
    private readonly TranscriptionOptions _options;
    private readonly ILogger<HostTranscriptionService> _logger;

    public HostTranscriptionService(
        IOptions<TranscriptionOptions> options,
        ILogger<HostTranscriptionService> logger,
        IAudioTranscriber? driver = null)
    {
        // Options are read once here, so later changes are not seen by this instance.
        _options = options.Value;
        _logger = logger;
        _driver = driver;
    }

    public async Task<TranscriptionOutcome> TranscribeAsync(
        TranscriptionRequest request,
        CancellationToken ct = default)
    {
        if (_driver is null)
        {
            _logger.LogWarning("Transcription requested but no IAudioTranscriber driver registered");
            return Fail(TranscriptionFailureReason.NoDriverConfigured);
        }

        // The cap is inclusive: with the default, exactly 5,242,880 bytes passes and one byte more
        // fails.
        if (request.AudioBytes.Length > _options.MaxBytes)
        {
            return Fail(TranscriptionFailureReason.BytesTooLarge);
        }

        // Duration is checked only when the caller supplies it; with the default of 60, a known 60
        // passes and 61 is refused, while unknown durations reach the driver limited only by the
        // byte cap.
        if (request.KnownDurationSeconds is { } knownSec && knownSec > _options.MaxDurationSeconds)
        {
            return Fail(TranscriptionFailureReason.DurationTooLong);
        }

        try
        {
            // The fully qualified name is needed because this file declares its own
            // TranscriptionOptions type.
            var result = await _driver.TranscribeAsync(
                request.AudioBytes,
                new ValraVan.AI.Audio.TranscriptionOptions(
                    Language: request.LanguageHint,
                    Prompt: request.Prompt,
                    ResponseFormat: null,
                    SourceContentType: request.SourceContentType),
                ct).ConfigureAwait(false);

            // A null, empty or whitespace-only transcript is treated as a failure, not as an empty
            // success.
            if (string.IsNullOrWhiteSpace(result.Text))
            {
                return Fail(TranscriptionFailureReason.UnsupportedFormat);
            }

            return new TranscriptionOutcome(
                Success: true,
                Transcript: result.Text.Trim(),
                FailureReason: null,
                Model: result.Model,
                DetectedLanguage: result.Language,
                DurationSeconds: result.DurationSeconds);
        }
        catch (Exception ex)
        {
            // Because every exception is caught, cancellation through ct also returns
            // TranscriberError instead of propagating.
            _logger.LogWarning(ex, "Driver TranscribeAsync threw — returning TranscriberError ({Bytes}B, contentType={CT})",
                request.AudioBytes.Length, request.SourceContentType);
            return Fail(TranscriptionFailureReason.TranscriberError);
        }
    }

    /// <summary>
    /// Every failure has the same shape: only the reason is set and all result fields are null.
    /// </summary>
    private static TranscriptionOutcome Fail(TranscriptionFailureReason reason) => new(
        Success: false, Transcript: null, FailureReason: reason,
        Model: null, DetectedLanguage: null, DurationSeconds: null);
}

/// <summary>Host-side knobs for audio transcription.</summary>
public sealed class TranscriptionOptions
{
    /// <summary>Maximum payload size in bytes; default 5 MiB.</summary>
    public int MaxBytes { get; set; } = 5 * 1024 * 1024;

    /// <summary>Maximum audio duration in seconds; default 60 s.</summary>
    public int MaxDurationSeconds { get; set; } = 60;
}
