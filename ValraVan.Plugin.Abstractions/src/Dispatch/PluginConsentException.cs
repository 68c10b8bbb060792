namespace ValraVan.Plugin.Abstractions.Dispatch;

/// <summary>
/// A server-side side-effect gate refused the operation (M2-007.4) — a consent-required operation
/// was reached without the per-call <c>consent</c> marker, an Inbox-owned plugin kind was loaded
/// directly, or a content kind's operator-backed capability was supplied at execution time (the
/// stale-chose-fulfill rule, M2-008).
/// </summary>
public sealed class PluginConsentException : Exception
{
    /// <summary>
    /// The message comes from the gate that refused the call and is passed through unchanged. The
    /// error code is kept separately, so callers can branch on it without parsing the text.
    /// </summary>
    public PluginConsentException(string pluginName, string operationName, string errorCode, string message)
        : base(message)
    {
        PluginName = pluginName;
        OperationName = operationName;
        ErrorCode = errorCode;
    }

    public string PluginName { get; }

    public string OperationName { get; }

    public string ErrorCode { get; }
}
