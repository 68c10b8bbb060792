using System.Text.Json;
using ValraVan.Plugin.Abstractions;
using ValraVan.Plugin.Abstractions.Dispatch;

namespace ValraVan.Plugin.Telegram.Commands;

/// <summary>
/// Resolves the <c>channel_*</c> operations that
/// Ops runtime sends over the bus (per <c>RemotePluginCommandDispatcher._nativeChannelOperations</c>)
/// into the in-process <see cref="IPluginCommand"/> objects that the handlers consume.
/// </summary>
public sealed class ChannelCommandResolver : IPluginCommandResolver
{
    public string PluginName => "telegram";

    public IPluginCommand? TryCreate(string operationName, JsonElement parameters, ScopeContext context)
    {
        // Native Ops runtime sends: channel_bind_request, channel_unbind, channel_status.
        // Accept the colon form too for symmetry with the in-process invoker.
        var normalized = operationName;
        // The underscore and colon prefixes are each stripped once, in order, so channel_status
        // and channel:status both normalize to status.
        if (normalized.StartsWith("channel_", StringComparison.Ordinal))
            normalized = normalized["channel_".Length..];
        if (normalized.StartsWith("channel:", StringComparison.Ordinal))
            normalized = normalized["channel:".Length..];

        // An unknown operation returns null instead of throwing, so the caller can treat it as not
        // handled by this resolver.
        return normalized switch
        {
            "bind_request" => new ChannelBindRequestCommand { Context = context },
            "unbind" => new ChannelUnbindCommand { Context = context },
            "status" => new ChannelStatusCommand { Context = context },
            _ => null,
        };
    }
}
