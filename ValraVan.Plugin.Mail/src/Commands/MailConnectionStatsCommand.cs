/*
 * Requests statistics about the caller's mail connections. It takes only the scope context, and
 * Response stays null until code in this assembly sets it.
 */
using ValraVan.Plugin.Abstractions;
using ValraVan.Plugin.Abstractions.Dispatch;

namespace ValraVan.Plugin.Mail.Commands;

public sealed class MailConnectionStatsCommand : IPluginCommand
{
    public string PluginName => "mail";
    public string OperationName => "connection_stats";

    public required ScopeContext Context { get; init; }

    public MailStatsResponse? Response { get; internal set; }
}
