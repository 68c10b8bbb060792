namespace ValraVan.SharedKernel;

/// <summary>
/// Codes for <see cref="Result{T}.Failure(string, string)"/> failures that are not in
/// <see cref="ErrorCodes"/>.
/// </summary>
public static class ResultErrorCodes
{
    /// <summary>The caller is not authenticated, or not allowed to do this.</summary>
    public const string Unauthorized = "unauthorized";

    /// <summary>The request was valid but the work failed part way.</summary>
    public const string ProcessingFailed = "processing_failed";
}
