using ValraVan.Plugin.Abstractions;
using ValraVan.Plugin.Abstractions.Dispatch;

namespace ValraVan.Plugin.Telegram.Commands;

/// <summary>
/// Returns the user's current binding state.
/// </summary>
public sealed class ChannelStatusCommand : IPluginCommand
{
    /// <summary>
    /// The colon form of the operation name matches what the resolver accepts after stripping the
    /// prefix.
    /// </summary>
    public string PluginName => "telegram";
    public string OperationName => "channel:status";
    public required ScopeContext Context { get; init; }

    /// <summary>Response populated by <c>ChannelStatusHandler</c>.</summary>
    public ChannelStatusResponse? Response { get; internal set; }
}
