/*
 * Settings that the plugin and the transcriber read through an options monitor: server base
 * address, optional bearer key, model, timeout seconds, server mode and inference path override.
 */
using System.ComponentModel.DataAnnotations;

namespace ValraVan.Plugin.Whisper;

public sealed class WhisperOptions
{
    public string Endpoint { get; set; } = string.Empty;
    public string? ApiKey { get; set; }
    public string DefaultModel { get; set; } = "whisper-1";
    public int TimeoutSeconds { get; set; } = 180;
    public WhisperServerMode ServerMode { get; set; } = WhisperServerMode.WhisperCpp;
    public string InferencePath { get; set; } = string.Empty;
}
