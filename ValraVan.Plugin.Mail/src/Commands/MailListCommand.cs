/*
 * Requests at most Top messages, 20 by default, through the mail plugin's list operation.
 */
using ValraVan.Plugin.Abstractions;
using ValraVan.Plugin.Abstractions.Dispatch;

namespace ValraVan.Plugin.Mail.Commands;

public sealed class MailListCommand : IPluginCommand
{
    public string PluginName => "mail";
    public string OperationName => "list";
    public string Folder { get; init; } = "inbox";
    /// <summary>
    /// Folder and Label have separate defaults, so setting one leaves the other unchanged.
    /// </summary>
    public string Label { get; init; } = "INBOX";
    public int Top { get; init; } = 20;
    public string? Connection { get; init; }
    public required ScopeContext Context { get; init; }
    public MailCollectionResponse Response { get; internal set; } = null!;
}
