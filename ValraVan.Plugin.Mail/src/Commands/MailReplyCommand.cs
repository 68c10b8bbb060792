/*
 * Requests a reply with Body to the message identified by Id, optionally on a named connection.
 */
using ValraVan.Plugin.Abstractions;
using ValraVan.Plugin.Abstractions.Dispatch;

namespace ValraVan.Plugin.Mail.Commands;

public sealed class MailReplyCommand : IPluginCommand
{
    public string PluginName => "mail";
    public string OperationName => "reply";
    public required string Id { get; init; }
    public required string Body { get; init; }
    /// <summary>
    /// ReplyAll is false unless the caller sets it.
    /// </summary>
    public bool ReplyAll { get; init; }
    public string? Connection { get; init; }
    public required ScopeContext Context { get; init; }
    public bool Success { get; internal set; }
}
