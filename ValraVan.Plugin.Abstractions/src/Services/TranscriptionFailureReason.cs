/*
 * Reasons a transcription can fail, numbered 0 to 5.
 */
namespace ValraVan.Plugin.Abstractions.Services;

public enum TranscriptionFailureReason
{
    NoTranscriberAvailable = 0,
    AudioTooLong = 1,
    AudioEmpty = 2,
    TranscriberError = 3,
    PayloadTooLarge = 4,
    UnsupportedFormat = 5,

    /// <summary>
    /// Every name from here on reuses one of the six values above, so DriverFailed equals
    /// TranscriberError (both 3) and one switch cannot list both as case labels.
    /// </summary>
    NoDriverConfigured = NoTranscriberAvailable,
    NoDriverAvailable = NoTranscriberAvailable,
    DurationTooLong = AudioTooLong,
    TooLong = AudioTooLong,
    EmptyTranscript = AudioEmpty,
    BytesTooLarge = PayloadTooLarge,
    TooLargeForDriver = PayloadTooLarge,
    DriverFailed = TranscriberError,
}
