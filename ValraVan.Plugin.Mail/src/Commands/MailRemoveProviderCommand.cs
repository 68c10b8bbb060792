/*
 * Requests removal of one mail provider within a scope and reports the outcome through Success.
 */
using ValraVan.Plugin.Abstractions;
using ValraVan.Plugin.Abstractions.Dispatch;

namespace ValraVan.Plugin.Mail.Commands;

public sealed class MailRemoveProviderCommand : IPluginCommand
{
    public string PluginName => "mail";
    public string OperationName => "remove_provider";

    public required string Provider { get; init; }
    public required ScopeContext Context { get; init; }

    /// <summary>
    /// Stays false unless assigned through the internal setter.
    /// </summary>
    public bool Success { get; internal set; }
}
