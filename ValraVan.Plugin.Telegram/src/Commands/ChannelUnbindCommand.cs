using ValraVan.Plugin.Abstractions;
using ValraVan.Plugin.Abstractions.Dispatch;

namespace ValraVan.Plugin.Telegram.Commands;

/// <summary>
/// Removes the user's binding and stops polling
/// the user's bot. Idempotent.
/// </summary>
public sealed class ChannelUnbindCommand : IPluginCommand
{
    /// <summary>
    /// Success is set by the handler even when there was no binding to remove.
    /// </summary>
    public string PluginName => "telegram";
    public string OperationName => "channel:unbind";
    public required ScopeContext Context { get; init; }

    public bool Success { get; internal set; }
}
