using System;

namespace ValraVan.Application.Abstractions.Focus;

/// <summary>
/// Thrown by the <c>_default</c> resolver when the calling principal has no
/// email-backed user identity — that is: a service-tier or invalid principal.
/// </summary>
public sealed class DefaultFocusUnavailableException : InvalidOperationException
{
    /// <summary>Create the exception for the undefaultable calling principal.</summary>
    public DefaultFocusUnavailableException()
        : base("This principal has no default focus (no email-backed user identity). Specify an explicit focusKey.")
    {
    }
}
