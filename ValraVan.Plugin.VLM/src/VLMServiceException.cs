/*
 * Carries a VLM failure message, an optional inner exception and an IsTransient flag. The vision
 * service sets the flag for rate limits, server or gateway errors, and timeouts.
 */
namespace ValraVan.Plugin.VLM;

public class VLMServiceException : Exception
{
    public bool IsTransient { get; }

    public VLMServiceException(string message, bool isTransient = false)
        : base(message)
    {
        IsTransient = isTransient;
    }

    public VLMServiceException(string message, Exception innerException, bool isTransient = false)
        : base(message, innerException)
    {
        IsTransient = isTransient;
    }
}
