/*
 * Requests removing a named mail connection within a scope.
 */
using ValraVan.Plugin.Abstractions;
using ValraVan.Plugin.Abstractions.Dispatch;

namespace ValraVan.Plugin.Mail.Commands;

public sealed class MailRemoveConnectionCommand : IPluginCommand
{
    public string PluginName => "mail";
    public string OperationName => "remove_connection";

    public required string Name { get; init; }
    public required ScopeContext Context { get; init; }

    /// <summary>
    /// Defaults to false; only code with internal access can set it.
    /// </summary>
    public bool Success { get; internal set; }
}
