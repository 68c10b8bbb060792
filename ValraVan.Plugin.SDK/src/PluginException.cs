namespace ValraVan.Plugin.SDK;

/// <summary>
/// A plugin failure with a stable, machine-readable <see cref="ErrorCode"/>. <see cref="PluginBase"/>
/// turns it into a failed result; the host reads <see cref="ErrorCode"/> off typed-handler throws.
/// </summary>
public class PluginException : Exception
{
    /// <summary>Code callers branch on (e.g. "UNKNOWN_ACTION"); the message is for display only.</summary>
    public string ErrorCode { get; }

    public PluginException(string message, string errorCode) : base(message)
        => ErrorCode = errorCode;

    public PluginException(string message, string errorCode, Exception innerException) : base(message, innerException)
        => ErrorCode = errorCode;
}
