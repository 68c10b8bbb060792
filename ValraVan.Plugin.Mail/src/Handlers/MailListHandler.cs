/*
 * Lists one page of messages from a folder or label through whichever API the resolved connection
 * uses, and stores the page on the command as a MailCollectionResponse.
 */
using ValraVan.SharedKernel;

namespace ValraVan.Plugin.Mail.Handlers;

/// <summary>Handles the 'list' mail command.</summary>
public sealed class MailListHandler : Dispatch.ISendHandler<Commands.MailListCommand>
{
    private readonly MailClientFactory _clients;

    public MailListHandler(MailClientFactory clients)
    {
        _clients = clients;
    }

    public async Task HandleAsync(Commands.MailListCommand message, CancellationToken ct)
    {
        // The graph flag picks the request shape below. baseUrl is used only on the Graph path,
        // while the Gmail path uses the factory's GmailMe prefix.
        var (http, graph, baseUrl) = await _clients.CreateAsync(message.Context, message.Connection, ct);

        if (graph)
        {
            // Example: Folder "inbox" and Top 20 request .../mailFolders/inbox/messages?$top=20
            // with the selected fields, newest first.
            var url = $"{baseUrl}/mailFolders/{Uri.EscapeDataString(message.Folder)}/messages?$top={message.Top}&$select=subject,from,receivedDateTime,bodyPreview,isRead&$orderby=receivedDateTime desc";
            var resp = await http.GetAsync(url, ct);
            await MailPlugin.EnsureSuccess(resp, ct);
            var doc = SafeJson.Parse(await resp.Content.ReadAsStringAsync(ct));
            // Each entry is re-parsed from its raw text into its own document. A response with no
            // value array gives an empty page.
            var messages = doc.RootElement.TryGetProperty("value", out var items)
                ? items.EnumerateArray().Select(m => SafeJson.Parse(m.GetRawText())).ToList()
                : [];
            var nextLink = doc.RootElement.TryGetProperty("@odata.nextLink", out var nl) ? nl.GetString() : null;
            message.Response = new Commands.MailCollectionResponse { Items = messages, TotalCount = messages.Count, NextLink = nextLink };
        }
        else
        {
            var resp = await http.GetAsync($"{_clients.GmailMe}/messages?labelIds={message.Label}&maxResults={message.Top}", ct);
            await MailPlugin.EnsureSuccess(resp, ct);
            var doc = SafeJson.Parse(await resp.Content.ReadAsStringAsync(ct));
            // Gmail's list call returns message references rather than content, so Items holds
            // them as they are and NextLink stays unset.
            var ids = doc.RootElement.TryGetProperty("messages", out var ml) ? ml.EnumerateArray().Select(m => SafeJson.Parse(m.GetRawText())).ToList() : [];
            message.Response = new Commands.MailCollectionResponse { Items = ids, TotalCount = ids.Count };
        }
    }
}
