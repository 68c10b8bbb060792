/*
 * Carries a shared mailbox address to add, with an optional Account. Success stays false until
 * code inside this assembly sets it.
 */
using ValraVan.Plugin.Abstractions;
using ValraVan.Plugin.Abstractions.Dispatch;

namespace ValraVan.Plugin.Mail.Commands;

public sealed class MailAddSharedMailboxCommand : IPluginCommand
{
    public string PluginName => "mail";
    public string OperationName => "add_shared_mailbox";

    public required string Address { get; init; }
    public string? Account { get; init; }

    public required ScopeContext Context { get; init; }

    public bool Success { get; internal set; }
}
