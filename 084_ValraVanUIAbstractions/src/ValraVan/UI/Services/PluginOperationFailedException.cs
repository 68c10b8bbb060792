using System;

namespace ValraVan.UI.Services;

/// <summary>
/// E2.T111 — uniform exception for failed plugin operations.
/// </summary>
public class PluginOperationFailedException : Exception
{
    /// <summary>
    /// None of these standard constructors sets PluginName, OperationName or ErrorCode, so all
    /// three stay null.
    /// </summary>
    public PluginOperationFailedException()
    {
    }

    public PluginOperationFailedException(string message)
        : base(message)
    {
    }

    public PluginOperationFailedException(string message, Exception innerException)
        : base(message, innerException)
    {
    }

    public string? PluginName { get; }
    public string? OperationName { get; }
    public string? ErrorCode { get; }
}
