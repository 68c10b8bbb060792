namespace ValraVan.Plugin.Whisper;

/// <summary>
/// Selects which Whisper-compatible HTTP server is being talked to. The two
/// modes use different default paths and different multipart field names.
/// </summary>
public enum WhisperServerMode
{
    /// <summary>whisper.cpp's <c>server</c> binary; defaults to <c>POST /inference</c>.</summary>
    WhisperCpp,
    /// <summary>whisper-asr web service; defaults to <c>POST /asr?output=json</c>.</summary>
    WhisperAsr,
}
