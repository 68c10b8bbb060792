/*
 * Requests the mail plugin's provider list for one scope; the scope is the only input, and the
 * JSON answer arrives through Response.
 */
using System.Text.Json;
using ValraVan.Plugin.Abstractions;
using ValraVan.Plugin.Abstractions.Dispatch;

namespace ValraVan.Plugin.Mail.Commands;

public sealed class MailProvidersListCommand : IPluginCommand
{
    public string PluginName => "mail";
    public string OperationName => "providers_list";

    public required ScopeContext Context { get; init; }
    public JsonDocument Response { get; internal set; } = null!;
}
