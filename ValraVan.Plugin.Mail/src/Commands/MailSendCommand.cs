/*
 * Requests sending a message built from To, Subject and Body through the mail plugin's send
 * operation, optionally naming a connection.
 */
using ValraVan.Plugin.Abstractions;
using ValraVan.Plugin.Abstractions.Dispatch;

namespace ValraVan.Plugin.Mail.Commands;

public sealed class MailSendCommand : IPluginCommand
{
    public string PluginName => "mail";
    public string OperationName => "send";
    public required string To { get; init; }
    public required string Subject { get; init; }
    public required string Body { get; init; }
    public string? Connection { get; init; }
    public required ScopeContext Context { get; init; }
    /// <summary>
    /// Left false until set through the internal setter.
    /// </summary>
    public bool Success { get; internal set; }
}
