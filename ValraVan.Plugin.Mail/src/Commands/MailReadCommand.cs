/*
 * Asks the mail plugin to read one message by Id, optionally through a named connection.
 */
using System.Text.Json;
using ValraVan.Plugin.Abstractions;
using ValraVan.Plugin.Abstractions.Dispatch;

namespace ValraVan.Plugin.Mail.Commands;

public sealed class MailReadCommand : IPluginCommand
{
    public string PluginName => "mail";
    public string OperationName => "read";
    public required string Id { get; init; }
    public string? Connection { get; init; }
    public required ScopeContext Context { get; init; }
    /// <summary>
    /// Null until assigned through the internal setter.
    /// </summary>
    public JsonDocument Response { get; internal set; } = null!;
}
