/*
 * Describes a draft request by recipient, subject and body, addressed to the mail plugin's draft
 * operation with an optional connection name.
 */
using System.Text.Json;
using ValraVan.Plugin.Abstractions;
using ValraVan.Plugin.Abstractions.Dispatch;

namespace ValraVan.Plugin.Mail.Commands;

public sealed class MailDraftCommand : IPluginCommand
{
    public string PluginName => "mail";
    public string OperationName => "draft";
    public required string To { get; init; }
    public required string Subject { get; init; }
    public required string Body { get; init; }
    public string? Connection { get; init; }
    public required ScopeContext Context { get; init; }
    /// <summary>
    /// Starts as null and is filled in later by code with internal access.
    /// </summary>
    public JsonDocument Response { get; internal set; } = null!;
}
