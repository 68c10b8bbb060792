namespace ValraVan.AI.Ocr;

/// <summary>
/// Interface for OCR (Optical Character Recognition) services.
/// </summary>
public interface IOcrService
{
    /// <summary>
    /// Extract text from an image provided as bytes.
    /// </summary>
    /// <param name="imageData">The image bytes</param>
    /// <param name="options">OCR processing options</param>
    /// <param name="ct">Cancellation token</param>
    /// <returns>OCR result containing recognized text and metadata</returns>
    Task<OcrResult> ExtractTextAsync(byte[] imageData, OcrOptions? options = null, CancellationToken ct = default);

    /// <summary>
    /// Extract text from an image at a URL.
    /// </summary>
    /// <param name="imageUrl">URL of the image (http/https or file://)</param>
    /// <param name="options">OCR processing options</param>
    /// <param name="ct">Cancellation token</param>
    /// <returns>OCR result containing recognized text and metadata</returns>
    Task<OcrResult> ExtractTextAsync(string imageUrl, OcrOptions? options = null, CancellationToken ct = default);
}
