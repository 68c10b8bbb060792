/*
 * Asks the mail plugin for its folder list, optionally through a named connection.
 */
using ValraVan.Plugin.Abstractions;
using ValraVan.Plugin.Abstractions.Dispatch;

namespace ValraVan.Plugin.Mail.Commands;

public sealed class MailFoldersCommand : IPluginCommand
{
    public string PluginName => "mail";
    public string OperationName => "folders";
    public string? Connection { get; init; }
    public required ScopeContext Context { get; init; }
    /// <summary>
    /// Null until code with internal access assigns the result.
    /// </summary>
    public MailCollectionResponse Response { get; internal set; } = null!;
}
