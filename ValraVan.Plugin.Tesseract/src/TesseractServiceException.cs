namespace ValraVan.Plugin.Tesseract;

/// <summary>
/// Thrown by <see cref="TesseractOcrService"/> when the Tesseract request
/// fails. <see cref="IsTransient"/> is true for failures worth retrying:
/// 429 / 5xx responses, timeouts and image download errors.
/// </summary>
public sealed class TesseractServiceException : Exception
{
    /// <summary>
    /// Set only at construction and false by default, so a failure is permanent unless the thrower
    /// marks it otherwise.
    /// </summary>
    public bool IsTransient { get; }

    public TesseractServiceException(string message, bool isTransient = false)
        : base(message)
    {
        IsTransient = isTransient;
    }

    /// <summary>
    /// Keeps the cause as InnerException; the service uses this overload for download failures.
    /// </summary>
    public TesseractServiceException(string message, Exception inner, bool isTransient = false)
        : base(message, inner)
    {
        IsTransient = isTransient;
    }
}
