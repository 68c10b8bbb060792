namespace ValraVan.AI.Vision;

/// <summary>
/// Interface for vision/image analysis models.
/// </summary>
public interface IVisionModel
{
    /// <summary>
    /// Analyze an image provided as bytes.
    /// </summary>
    /// <param name="imageData">The image bytes</param>
    /// <param name="prompt">The analysis prompt/question</param>
    /// <param name="options">Vision analysis options</param>
    /// <param name="ct">Cancellation token</param>
    /// <returns>Vision analysis result</returns>
    Task<VisionResult> AnalyzeImageAsync(byte[] imageData, string prompt, VisionOptions? options = null, CancellationToken ct = default);

    /// <summary>
    /// Analyze an image at a URL.
    /// </summary>
    /// <param name="imageUrl">URL of the image (http/https or file://)</param>
    /// <param name="prompt">The analysis prompt/question</param>
    /// <param name="options">Vision analysis options</param>
    /// <param name="ct">Cancellation token</param>
    /// <returns>Vision analysis result</returns>
    Task<VisionResult> AnalyzeImageAsync(string imageUrl, string prompt, VisionOptions? options = null, CancellationToken ct = default);

    /// <summary>
    /// Returns the model name/identifier.
    /// </summary>
    string GetModelName();
}
