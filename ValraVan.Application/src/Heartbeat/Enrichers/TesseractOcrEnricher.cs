using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace ValraVan.Application.Heartbeat.Enrichers;

/// <summary>
/// Image-to-text enricher backed by OCR (via
/// <see cref="ValraVan.AI.Ocr.IOcrService"/>). Companion to
/// <see cref="VlmImageEnricher"/> — both implement <see cref="IEventEnricher"/>
/// and contribute independent sections for the same event.
///
/// <para>Both are on by default. Operators set
/// <c>Enabled</c> to false on either options class to opt out. Enabling both populates
/// the description richly: VLM produces natural-language context, OCR produces literal
/// text extraction (error codes, stack traces, addresses).</para>
///
/// <para>Failure isolation matches the other enrichers: an OCR failure on one
/// image is logged and skipped, and never raises into the pipeline.
/// Bounded by <see cref="TesseractOcrEnricherOptions.MaxImages"/> and per-image timeout.</para>
/// </summary>
public sealed class TesseractOcrEnricher : IEventEnricher
{
    private readonly ValraVan.AI.Ocr.IOcrService? _ocr;
    private readonly TesseractOcrEnricherOptions _options;
    private readonly ILogger<TesseractOcrEnricher> _logger;

    public string Name => "tesseract-ocr";

    // IOcrService is optional — the host stays bootable when no OCR service is wired.
    // Options.Enabled also gates the dispatch even when IOcrService is wired (operator override).
    public TesseractOcrEnricher(
        IOptions<TesseractOcrEnricherOptions> options,
        ILogger<TesseractOcrEnricher> logger,
        ValraVan.AI.Ocr.IOcrService? ocr = null)
    {
        _ocr = ocr;
        _options = options.Value;
        _logger = logger;
    }

    public async Task<string?> EnrichAsync(Models.SystemEvent evt, CancellationToken ct)
    {
        if (!_options.Enabled || _ocr is null) return null;
        if (evt.Attachments is null || evt.Attachments.Count == 0) return null;

        var images = evt.Attachments
            .Where(a => string.Equals(a.Kind, "image", StringComparison.OrdinalIgnoreCase)
                     && !string.IsNullOrWhiteSpace(a.Url))
            .Take(_options.MaxImages)
            .ToList();
        if (images.Count == 0) return null;

        var languages = ParseLanguages(_options.Languages);
        var ocrOptions = new ValraVan.AI.Ocr.OcrOptions(Languages: languages);

        var lines = new List<string>(images.Count + 1) { "Extracted text from images:" };
        bool emittedAny = false;
        foreach (var img in images)
        {
            var label = !string.IsNullOrWhiteSpace(img.Caption) ? img.Caption! : img.Url;
            try
            {
                using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                cts.CancelAfter(TimeSpan.FromSeconds(_options.PerImageTimeoutSeconds));

                var result = await _ocr.ExtractTextAsync(img.Url, ocrOptions, cts.Token)
                    .ConfigureAwait(false);

                if (string.IsNullOrWhiteSpace(result.Text))
                {
                    // Empty OCR output (e.g. photo with no legible text). Skip rather
                    // than ship an empty line.
                    continue;
                }

                lines.Add("- " + label + ": " + Truncate(result.Text, _options.MaxCharsPerImage));
                emittedAny = true;
            }
            catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
            {
                _logger.LogDebug(ex, "Tesseract enricher: OCR failed for {Url}; falling back silently", img.Url);
            }
        }

        return emittedAny ? string.Join('\n', lines) : null;
    }

    private static string[] ParseLanguages(string? csv) =>
        string.IsNullOrWhiteSpace(csv)
            ? new[] { "eng" }
            : csv.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    private static string Truncate(string s, int max) =>
        s.Length <= max ? s : s[..max] + "…";
}
