using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using ValraVan.AI.Audio;

namespace ValraVan.Application.Heartbeat.Enrichers;

/// <summary>
/// First-class audio-to-text enricher backed by <see cref="ValraVan.AI.Audio.IAudioTranscriber"/>.
/// Walks event attachments, picks up to <see cref="WhisperAudioEnricherOptions.MaxClips"/>
/// whose <c>Kind</c> is <c>"audio"</c>, transcribes each (bounded per-clip timeout),
/// and emits compact one-line-per-clip summaries under an "Audio transcripts:" heading.
///
/// <para>On by default. Set <c>Enabled</c> to false on
/// <see cref="WhisperAudioEnricherOptions"/> to turn it off.</para>
///
/// <para>Failure isolation: a transcription failure on one clip logs (debug+) and
/// emits a "(transcription unavailable)" line for that clip only; the other clips
/// still get transcribed, and the pipeline carries on. If no <c>IAudioTranscriber</c>
/// is registered (operator hasn't wired one) or there are no audio clips, the enricher
/// returns <c>null</c>.</para>
/// </summary>
public sealed class WhisperAudioEnricher : IEventEnricher
{
    private readonly ValraVan.AI.Audio.IAudioTranscriber? _transcriber;
    private readonly WhisperAudioEnricherOptions _options;
    private readonly ILogger<WhisperAudioEnricher> _logger;

    public string Name => "whisper-audio";

    // IAudioTranscriber is optional — the host stays bootable when no STT provider
    // is wired; null here simply means "no transcript emitted."
    public WhisperAudioEnricher(
        IOptions<WhisperAudioEnricherOptions> options,
        ILogger<WhisperAudioEnricher> logger,
        ValraVan.AI.Audio.IAudioTranscriber? transcriber = null)
    {
        _transcriber = transcriber;
        _options = options.Value;
        _logger = logger;
    }

    public async Task<string?> EnrichAsync(Models.SystemEvent evt, CancellationToken ct)
    {
        // Null is the "contributes nothing" result, whether the enricher is off, no transcriber is
        // wired, or there are no attachments.
        if (!_options.Enabled || _transcriber is null) return null;
        if (evt.Attachments is null || evt.Attachments.Count == 0) return null;

        // Clips with a blank URL are filtered out before Take, so the MaxClips cap counts only
        // usable clips.
        var clips = evt.Attachments
            .Where(a => string.Equals(a.Kind, "audio", StringComparison.OrdinalIgnoreCase)
                     && !string.IsNullOrWhiteSpace(a.Url))
            .Take(_options.MaxClips)
            .ToList();
        if (clips.Count == 0) return null;

        var lines = new List<string>(clips.Count + 1) { "Audio transcripts:" };
        // Clips are transcribed one after another, so with the defaults an event can take up to 2
        // × 45s = 90s.
        foreach (var clip in clips)
        {
            var label = !string.IsNullOrWhiteSpace(clip.Caption) ? clip.Caption! : clip.Url;
            try
            {
                // A new linked source per clip gives each clip its own timeout, while the caller's
                // ct can still cancel it.
                using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                cts.CancelAfter(TimeSpan.FromSeconds(_options.PerClipTimeoutSeconds));

                var tr = await _transcriber.TranscribeAsync(
                    clip.Url,
                    new TranscriptionOptions(Language: _options.Language),
                    cts.Token).ConfigureAwait(false);

                // A whitespace-only transcript counts as a success and gets its own marker,
                // different from the failure line.
                var compact = string.IsNullOrWhiteSpace(tr.Text)
                    ? "(no speech detected)"
                    : Truncate(tr.Text, _options.MaxCharsPerClip);
                lines.Add($"- {label}: {compact}");
            }
            catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
            {
                // Timeouts from the linked token land here too. Only cancellation of the caller's
                // ct escapes the filter, so shutdown is not logged as a failed clip.
                _logger.LogDebug(ex, "Whisper enricher: failed on attachment {Url}; falling back to label-only", clip.Url);
                lines.Add($"- {label}: (transcription unavailable)");
            }
        }

        return string.Join('\n', lines);
    }

    /// <summary>
    /// Up to max + 1 chars come out. For example, 900 chars with max 800 gives 800 plus "…".
    /// </summary>
    private static string Truncate(string s, int max) =>
        s.Length <= max ? s : s[..max] + "…";
}
