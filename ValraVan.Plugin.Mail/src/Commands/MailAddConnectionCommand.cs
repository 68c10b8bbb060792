/*
 * Carries inputs for registering a named mail connection. Email may be null, the other fields are
 * required at construction, and Success stays false until code in this assembly sets it.
 */
using ValraVan.Plugin.Abstractions;
using ValraVan.Plugin.Abstractions.Dispatch;

namespace ValraVan.Plugin.Mail.Commands;

public sealed class MailAddConnectionCommand : IPluginCommand
{
    public string PluginName => "mail";
    public string OperationName => "add_connection";

    public required string Name { get; init; }
    public required string Provider { get; init; }
    public required string AccessToken { get; init; }
    public string? Email { get; init; }

    public required ScopeContext Context { get; init; }

    public bool Success { get; internal set; }
}
