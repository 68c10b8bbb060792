namespace ValraVan.Plugin.Tesseract;

/// <summary>
/// Settings for the Tesseract driver plugin.
/// </summary>
public sealed class TesseractOptions
{
    public string Endpoint { get; set; } = string.Empty;
    public string DefaultLanguages { get; set; } = "eng";
    /// <summary>
    /// Used as the HttpClient timeout for both the image download and the OCR post.
    /// </summary>
    public int TimeoutSeconds { get; set; } = 30;
}
