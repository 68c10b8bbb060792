/*
 * Carries an app registration for a mail provider: ClientId is required, while ClientSecret and
 * Tenant may be null. Success and RedirectUri are results, writable only inside this assembly.
 */
using ValraVan.Plugin.Abstractions;
using ValraVan.Plugin.Abstractions.Dispatch;

namespace ValraVan.Plugin.Mail.Commands;

public sealed class MailConfigureProviderCommand : IPluginCommand
{
    public string PluginName => "mail";
    public string OperationName => "configure_provider";

    public required string Provider { get; init; }
    public required string ClientId { get; init; }
    public string? ClientSecret { get; init; }
    public string? Tenant { get; init; }

    public required ScopeContext Context { get; init; }

    public bool Success { get; internal set; }
    public string? RedirectUri { get; internal set; }
}
