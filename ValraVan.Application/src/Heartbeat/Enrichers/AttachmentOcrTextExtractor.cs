/*
 * Downloads the bytes of an event's image attachments, runs OCR on each, and joins the texts it
 * finds into one newline-separated block, with the caption as a prefix where one exists. It
 * returns null when disabled, when no OCR service is given, when no attachment qualifies, or when
 * nothing readable comes back. Each image gets its own timeout covering both the download and the
 * OCR call. A failure on one image is logged and skipped; only cancellation of the caller's token
 * stops the whole loop.
 */
using System.Security.Cryptography;
using ValraVan.Application.Heartbeat.Models;
using ValraVan.AI.Ocr;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace ValraVan.Application.Heartbeat.Enrichers;

/// <summary>
/// OCR-only extractor: downloads each image attachment's bytes (size-capped) and runs
/// <see cref="IOcrService"/> text extraction on them. Complements
/// <see cref="VlmImageEnricher"/>, which describes the same images by URL.
/// </summary>
public sealed class AttachmentOcrTextExtractor : IAttachmentOcrTextExtractor
{
    /// <summary>
    /// Passed to CreateClient in DownloadAsync, so any configuration registered under this name
    /// applies to attachment downloads.
    /// </summary>
    public const string HttpClientName = "attachment-ocr-download";

    private readonly IOcrService? _ocr;
    private readonly IHttpClientFactory _httpFactory;
    private readonly AttachmentOcrTextExtractorOptions _options;
    private readonly ILogger<AttachmentOcrTextExtractor> _logger;

    public AttachmentOcrTextExtractor(
        IHttpClientFactory httpFactory,
        IOptions<AttachmentOcrTextExtractorOptions> options,
        ILogger<AttachmentOcrTextExtractor> logger,
        IOcrService? ocr = null)
    {
        _httpFactory = httpFactory ?? throw new ArgumentNullException(nameof(httpFactory));
        _options = options.Value ?? throw new ArgumentNullException(nameof(options));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        // The OCR service is optional; when it is null, ExtractAsync returns null before touching
        // any attachment.
        _ocr = ocr;
    }

    public async Task<string?> ExtractAsync(SystemEvent evt, CancellationToken ct)
    {
        if (!_options.Enabled || _ocr is null) return null;
        if (evt.Attachments is null || evt.Attachments.Count == 0) return null;

        var images = evt.Attachments
            .Where(a => string.Equals(a.Kind, "image", StringComparison.OrdinalIgnoreCase)
                     && !string.IsNullOrWhiteSpace(a.Url)
                     && IsImageMime(a.Mime))
            .Take(_options.MaxImages)
            .ToList();
        if (images.Count == 0) return null;

        // Blank config falls back to ["eng"]; "eng, fra,,deu" becomes ["eng","fra","deu"] because
        // empty entries are dropped and spaces trimmed.
        var languages = ParseLanguages(_options.Languages);
        var ocrOptions = new OcrOptions(Languages: languages);

        var collected = new List<string>(images.Count);
        foreach (var img in images)
        {
            try
            {
                // One linked window spans both download and OCR, so a 9s download leaves 6s for
                // OCR under the 15s default.
                using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                cts.CancelAfter(TimeSpan.FromSeconds(_options.PerImageTimeoutSeconds));

                var bytes = await DownloadAsync(img.Url, _options.MaxBytes, cts.Token).ConfigureAwait(false);
                if (bytes is null) continue; // non-image body — skip silently

                var result = await _ocr.ExtractTextAsync(bytes, ocrOptions, cts.Token).ConfigureAwait(false);
                if (string.IsNullOrWhiteSpace(result.Text)) continue;

                // Text is trimmed before truncation. With a 4000 cap, 4500 characters become 4000
                // plus an ellipsis.
                var text = Truncate(result.Text.Trim(), _options.MaxCharsPerImage);
                collected.Add(string.IsNullOrWhiteSpace(img.Caption) ? text : $"{img.Caption}: {text}");
            }
            catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
            {
                // The filter lets a per-image timeout (caller token not cancelled) land here as a
                // skip. Cancellation of the caller's token is rethrown.
                _logger.LogDebug(ex, "AttachmentOcrTextExtractor: failed for {Url}; skipping (soft-fail)", img.Url);
            }
        }

        return collected.Count == 0 ? null : string.Join("\n", collected);
    }

    /// <summary>
    /// Single-shot GET against one attachment URL. Returns the raw image bytes,
    /// or <c>null</c> if the response isn't an <c>image/*</c> content type (an image
    /// attachment whose URL serves HTML/JSON shouldn't be OCR'd). Throws
    /// <see cref="HttpRequestException"/> / <see cref="InvalidOperationException"/>
    /// for transport failures and oversized bodies; the caller's per-image
    /// <c>try</c>/<c>catch</c> converts those to a skip.
    /// </summary>
    private async Task<byte[]?> DownloadAsync(string url, long maxBytes, CancellationToken ct)
    {
        using var client = _httpFactory.CreateClient(HttpClientName);
        using var req = new HttpRequestMessage(HttpMethod.Get, url);
        // ResponseHeadersRead lets the length and type headers be checked before any body is read.
        using var resp = await client.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct)
            .ConfigureAwait(false);
        if (!resp.IsSuccessStatusCode)
        {
            throw new HttpRequestException($"Attachment download returned {(int)resp.StatusCode}.",
                inner: null, statusCode: resp.StatusCode);
        }

        // When Content-Length is absent, the size is enforced only by the streaming loop below.
        if (resp.Content.Headers.ContentLength is { } cl && cl > maxBytes)
        {
            throw new InvalidOperationException(
                $"Response Content-Length ({cl}) exceeds attachment byte cap ({maxBytes}).");
        }

        var mediaType = resp.Content.Headers.ContentType?.MediaType;
        // A response with no Content-Type passes through and is treated as an image.
        if (mediaType is not null && !mediaType.StartsWith("image/", StringComparison.OrdinalIgnoreCase))
        {
            _logger.LogDebug("AttachmentOcrTextExtractor: {Url} returned content-type '{Ct}'; skipping (not an image).", url, mediaType);
            return null;
        }

        using Stream body = await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        byte[] buffer = new byte[16 * 1024];
        using var memory = new MemoryStream();
        long total = 0;
        while (true)
        {
            int n = await body.ReadAsync(buffer, ct).ConfigureAwait(false);
            if (n <= 0) break;
            total += n;
            // The total is checked before writing, so a body of exactly maxBytes is accepted and
            // one byte more throws.
            if (total > maxBytes)
            {
                throw new InvalidOperationException(
                    $"Response body exceeds attachment byte cap ({maxBytes}) — refusing to OCR partial image.");
            }
            await memory.WriteAsync(buffer.AsMemory(0, n), ct).ConfigureAwait(false);
        }
        return memory.ToArray();
    }

    private static bool IsImageMime(string? mime) =>
        string.IsNullOrWhiteSpace(mime)
        || mime.StartsWith("image/", StringComparison.OrdinalIgnoreCase);

    private static string[] ParseLanguages(string? csv) =>
        string.IsNullOrWhiteSpace(csv)
            ? new[] { "eng" }
            : csv.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    /// <summary>
    /// A truncated result is max + 1 characters long because of the appended ellipsis.
    /// </summary>
    private static string Truncate(string s, int max) =>
        s.Length <= max ? s : s[..max] + "…";
}
