/*
 * Turns an operation name and a JSON parameter object into the matching typed mail command, or
 * returns null for a name it does not know. Each arm reads required keys with GetProperty and
 * optional ones with TryGetProperty. Every command it builds gets the caller's ScopeContext.
 * Commands whose operation takes no input, such as connections_list, get only the context.
 */
using ValraVan.Plugin.Abstractions;
using ValraVan.Plugin.Abstractions.Dispatch;

namespace ValraVan.Plugin.Mail.Commands;

/// <summary>
/// Maps mail operation names to typed commands.
/// </summary>
public sealed class MailCommandResolver : IPluginCommandResolver
{
    /// <summary>
    /// Must equal the PluginName of every command built below, all of which report "mail".
    /// </summary>
    public string PluginName => "mail";

    /// <summary>
    /// Keys are matched case-sensitively, so "Q" does not satisfy "q". A missing required key makes
    /// GetProperty throw KeyNotFoundException, and it throws InvalidOperationException if
    /// parameters is not a JSON object; neither exception is caught here. A required key holding
    /// JSON null yields a null string, because the ! operator only silences the compiler. A value
    /// that is not a string makes GetString throw.
    /// </summary>
    public IPluginCommand? TryCreate(string operationName, System.Text.Json.JsonElement parameters, ScopeContext context)
    {
        // Example: operation "search" with {"q":"invoice"} gives Query "invoice", Top from
        // JsonParameters.Number with 20 as its fallback, and Connection null because that key is
        // absent. For "list", both Folder (default "inbox") and Label (default "INBOX") are
        // filled. The handler uses Folder on the Graph path and Label on the Gmail path, and which
        // one applies is only known once the connection is resolved.
        return operationName switch
        {
            "search" => new MailSearchCommand
            {
                Query = parameters.GetProperty("q").GetString()!,
                Top = JsonParameters.Number(parameters, "top", 20),
                Connection = parameters.TryGetProperty("connection", out var sConn) ? sConn.GetString() : null,
                Context = context,
            },
            "read" => new MailReadCommand
            {
                Id = parameters.GetProperty("id").GetString()!,
                Connection = parameters.TryGetProperty("connection", out var rConn) ? rConn.GetString() : null,
                Context = context,
            },
            "list" => new MailListCommand
            {
                Folder = parameters.TryGetProperty("folder", out var f) ? f.GetString()! : "inbox",
                Label = parameters.TryGetProperty("label", out var l) ? l.GetString()! : "INBOX",
                Top = JsonParameters.Number(parameters, "top", 20),
                Connection = parameters.TryGetProperty("connection", out var lConn) ? lConn.GetString() : null,
                Context = context,
            },
            "draft" => new MailDraftCommand
            {
                To = parameters.GetProperty("to").GetString()!,
                Subject = parameters.GetProperty("subject").GetString()!,
                Body = parameters.GetProperty("body").GetString()!,
                Connection = parameters.TryGetProperty("connection", out var dConn) ? dConn.GetString() : null,
                Context = context,
            },
            "send" => new MailSendCommand
            {
                To = parameters.GetProperty("to").GetString()!,
                Subject = parameters.GetProperty("subject").GetString()!,
                Body = parameters.GetProperty("body").GetString()!,
                Connection = parameters.TryGetProperty("connection", out var xConn) ? xConn.GetString() : null,
                Context = context,
            },
            "reply" => new MailReplyCommand
            {
                Id = parameters.GetProperty("id").GetString()!,
                Body = parameters.GetProperty("body").GetString()!,
                ReplyAll = JsonParameters.Flag(parameters, "replyAll", false),
                Connection = parameters.TryGetProperty("connection", out var rConn) ? rConn.GetString() : null,
                Context = context,
            },
            "folders" => new MailFoldersCommand
            {
                Connection = parameters.TryGetProperty("connection", out var fConn) ? fConn.GetString() : null,
                Context = context,
            },
            "add_connection" => new MailAddConnectionCommand
            {
                Name = parameters.GetProperty("name").GetString()!,
                Provider = parameters.GetProperty("provider").GetString()!,
                AccessToken = parameters.GetProperty("accessToken").GetString()!,
                Email = parameters.TryGetProperty("email", out var eml) ? eml.GetString() : null,
                Context = context,
            },
            "add_shared_mailbox" => new MailAddSharedMailboxCommand
            {
                Address = parameters.GetProperty("address").GetString()!,
                Account = parameters.TryGetProperty("account", out var acc) ? acc.GetString() : null,
                Context = context,
            },
            "remove_connection" => new MailRemoveConnectionCommand
            {
                Name = parameters.GetProperty("name").GetString()!,
                Context = context,
            },
            "connections_list" => new MailConnectionsListCommand { Context = context },
            "providers_list" => new MailProvidersListCommand { Context = context },
            "remove_provider" => new MailRemoveProviderCommand
            {
                Provider = parameters.GetProperty("provider").GetString()!,
                Context = context,
            },
            "connection_stats" => new MailConnectionStatsCommand { Context = context },
            "configure_provider" => new MailConfigureProviderCommand
            {
                Provider = parameters.GetProperty("provider").GetString()!,
                ClientId = parameters.GetProperty("clientId").GetString()!,
                ClientSecret = parameters.TryGetProperty("clientSecret", out var cs) ? cs.GetString() : null,
                Tenant = parameters.TryGetProperty("tenant", out var t) ? t.GetString() : null,
                Context = context,
            },
            _ => null,
        };
    }
}
