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

    /// <summary>A failed call of <paramref name="operationName"/> on <paramref name="pluginName"/>;
    /// the message is the plugin's error text.</summary>
    public PluginOperationFailedException(string pluginName, string operationName, string error, string? errorCode)
        : base(error)
    {
        PluginName = pluginName;
        OperationName = operationName;
        ErrorCode = errorCode;
    }

    public string? PluginName { get; }
    public string? OperationName { get; }
    public string? ErrorCode { get; }
}
