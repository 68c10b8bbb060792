/*
 * Requests the caller's mail connections as a JSON document in Response, which stays null until
 * code in this assembly sets it.
 */
using ValraVan.Plugin.Abstractions;
using ValraVan.Plugin.Abstractions.Dispatch;

namespace ValraVan.Plugin.Mail.Commands;

public sealed class MailConnectionsListCommand : IPluginCommand
{
    public string PluginName => "mail";
    public string OperationName => "connections_list";

    public required ScopeContext Context { get; init; }

    public System.Text.Json.JsonDocument? Response { get; internal set; }
}
