using ValraVan.Plugin.Abstractions;
using ValraVan.Plugin.Abstractions.Dispatch;

namespace ValraVan.Plugin.Telegram.Commands;

/// <summary>
/// Registers the Telegram webhook for
/// the plugin's current host and issues a per-request bind code. The user opens
/// <c>t.me/{BotUsername}?start={Code}</c>; the bot delivers the code back, where it
/// is redeemed into a binding.
/// </summary>
public sealed class ChannelBindRequestCommand : IPluginCommand
{
    /// <summary>
    /// The plugin and operation names identify this command; the resolver produces it for both
    /// bind_request prefix forms.
    /// </summary>
    public string PluginName => "telegram";
    public string OperationName => "channel:bind_request";
    /// <summary>
    /// The context supplies the user and tenant the code is issued for and the binding is keyed by.
    /// </summary>
    public required ScopeContext Context { get; init; }

    /// <summary>Response populated by <c>ChannelBindRequestHandler</c>.</summary>
    public ChannelBindRequestResponse? Response { get; internal set; }
}
