/*
 * Searches mail for Query through the mail plugin's search operation, returning at most Top
 * results, 20 by default.
 */
using ValraVan.Plugin.Abstractions;
using ValraVan.Plugin.Abstractions.Dispatch;

namespace ValraVan.Plugin.Mail.Commands;

public sealed class MailSearchCommand : IPluginCommand
{
    public string PluginName => "mail";
    public string OperationName => "search";
    public required string Query { get; init; }
    public int Top { get; init; } = 20;
    public string? Connection { get; init; }
    public required ScopeContext Context { get; init; }
    /// <summary>
    /// Null until code with internal access fills it in.
    /// </summary>
    public MailCollectionResponse Response { get; internal set; } = null!;
}
