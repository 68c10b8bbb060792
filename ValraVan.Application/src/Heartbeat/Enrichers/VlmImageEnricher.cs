using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace ValraVan.Application.Heartbeat.Enrichers;

/// <summary>
/// First-class image-to-text enricher backed by <see cref="ValraVan.AI.Vision.IVisionModel"/>.
/// Walks event attachments, picks up to <see cref="VlmImageEnricherOptions.MaxImages"/>
/// whose <c>Kind</c> is <c>"image"</c>, and asks the VLM for a concise factual
/// description. Output is a compact one-line-per-attachment summary under an
/// "Image attachments:" heading.
///
/// <para>On by default. Set <c>Enabled</c> to false on
/// <see cref="VlmImageEnricherOptions"/> to turn it off. Same enable rules as
/// <see cref="WhisperAudioEnricher"/>.</para>
///
/// <para>Failure isolation: a VLM failure on one attachment logs (debug+) and emits
/// a "(description unavailable)" line for that attachment only; the other
/// attachments still get analyzed, and the pipeline carries on. If no VLM is
/// registered, the enricher contributes nothing — the rest of the prompt is unchanged.</para>
/// </summary>
public sealed class VlmImageEnricher : IEventEnricher
{
    private readonly ValraVan.AI.Vision.IVisionModel? _vision;
    private readonly VlmImageEnricherOptions _options;
    private readonly ILogger<VlmImageEnricher> _logger;

    public string Name => "vlm-image";

    // IVisionModel is optional: the host must stay bootable without a VLM endpoint.
    // Null is treated as "operator didn't wire one" — Options.Enabled is the explicit
    // gate operators flip.
    public VlmImageEnricher(
        IOptions<VlmImageEnricherOptions> options,
        ILogger<VlmImageEnricher> logger,
        ValraVan.AI.Vision.IVisionModel? vision = null)
    {
        _vision = vision;
        _options = options.Value;
        _logger = logger;
    }

    public async Task<string?> EnrichAsync(Models.SystemEvent evt, CancellationToken ct)
    {
        // Returning null here means this enricher adds nothing to the event; the other enrichers
        // still run.
        if (!_options.Enabled || _vision is null) return null;
        if (evt.Attachments is null || evt.Attachments.Count == 0) return null;

        // Images with a blank URL are dropped before Take, so MaxImages counts only images that
        // can be analyzed.
        var images = evt.Attachments
            .Where(a => string.Equals(a.Kind, "image", StringComparison.OrdinalIgnoreCase)
                     && !string.IsNullOrWhiteSpace(a.Url))
            .Take(_options.MaxImages)
            .ToList();
        if (images.Count == 0) return null;

        var lines = new List<string>(images.Count + 1) { "Image attachments:" };
        // Images are analyzed one after another, so with the defaults the worst case per event is
        // 4 × 25s = 100s.
        foreach (var img in images)
        {
            // Falls back to the URL when the caption is blank, so every line still has a label.
            var label = !string.IsNullOrWhiteSpace(img.Caption) ? img.Caption! : img.Url;
            try
            {
                // A new linked source per image gives each image its full timeout, and the
                // caller's ct still stops the call.
                using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                cts.CancelAfter(TimeSpan.FromSeconds(_options.PerImageTimeoutSeconds));

                var vr = await _vision.AnalyzeImageAsync(
                    img.Url,
                    _options.Prompt,
                    new ValraVan.AI.Vision.VisionOptions(
                        Model: null,
                        Temperature: 0.1f, // factual extraction — near-determinism
                        MaxTokens: _options.MaxTokensPerImage),
                    cts.Token).ConfigureAwait(false);

                var compact = Truncate(vr.Content, _options.MaxCharsPerImage);
                lines.Add($"- {label}: {compact}");
            }
            catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
            {
                // This is reached for any failure, including this image's own timeout firing
                // through the linked token. Only cancellation of the caller's ct is filtered out
                // and rethrown, so a shutdown is not reported as a missing description.
                _logger.LogDebug(ex, "VLM image enricher: failed on attachment {Url}; falling back to label-only", img.Url);
                lines.Add($"- {label}: (description unavailable)");
            }
        }

        return string.Join('\n', lines);
    }

    /// <summary>
    /// The ellipsis adds one char, so the output can be max + 1 long. For example, 700 chars with
    /// max 600 becomes 601.
    /// </summary>
    private static string Truncate(string s, int max) =>
        s.Length <= max ? s : s[..max] + "…";
}
