using System;

namespace ValraVan.UI.Services;

/// <summary>
/// Thrown when a privileged plugin method returns an ErrorCode indicating that
/// the caller has not yet established sufficient consent (e.g. CONSENT_REQUIRED,
/// CONSENT_OTP_CHALLENGE). Inherits from <see cref="PluginOperationFailedException"/>
/// so generic catch blocks still apply.
/// </summary>
public sealed class PluginConsentRequiredException : PluginOperationFailedException
{
    /// <summary>
    /// IsChallenge matches only the exact, case-sensitive codes, so a null, lower-case or padded
    /// code returns false.
    /// </summary>
    public PluginConsentRequiredException(string pluginName, string operationName, string error, string errorCode)
        : base(pluginName, operationName, error, errorCode) { }

    /// <summary>
    /// These standard constructors leave PluginName, OperationName and ErrorCode null, as the
    /// matching base constructors do.
    /// </summary>
    public PluginConsentRequiredException() { }
    public PluginConsentRequiredException(string message) : base(message) { }
    public PluginConsentRequiredException(string message, System.Exception innerException)
        : base(message, innerException) { }

    /// <summary>
    /// Convenience helper: returns true if the error code is one of the
    /// consent-challenge variants.
    /// </summary>
    public static bool IsChallenge(string errorCode)
        => errorCode is "CONSENT_REQUIRED" or "CONSENT_OTP_CHALLENGE";
}
