/*
 * Searches messages by a free-text query through the connection's API and stores the hits as a
 * MailCollectionResponse. The Gmail path costs one list call plus one metadata call per hit.
 */
using ValraVan.SharedKernel;

namespace ValraVan.Plugin.Mail.Handlers;

/// <summary>Handles the 'search' mail command.</summary>
public sealed class MailSearchHandler : Dispatch.ISendHandler<Commands.MailSearchCommand>
{
    private readonly MailClientFactory _clients;

    public MailSearchHandler(MailClientFactory clients)
    {
        _clients = clients;
    }

    public async Task HandleAsync(Commands.MailSearchCommand message, CancellationToken ct)
    {
        var (client, graph, baseUrl) = await _clients.CreateAsync(message.Context, message.Connection, ct);

        if (graph)
        {
            // The escaped query is wrapped in double quotes for Graph's $search. The response's
            // nextLink, if any, is kept as NextLink.
            var url = $"{baseUrl}/messages?$search=\"{Uri.EscapeDataString(message.Query)}\"&$top={message.Top}&$select=subject,from,receivedDateTime,bodyPreview,isRead";
            var resp = await client.GetAsync(url, ct);
            await MailPlugin.EnsureSuccess(resp, ct);
            var doc = SafeJson.Parse(await resp.Content.ReadAsStringAsync(ct));
            var messages = doc.RootElement.TryGetProperty("value", out var items)
                ? items.EnumerateArray().Select(m => SafeJson.Parse(m.GetRawText())).ToList()
                : [];
            var nextLink = doc.RootElement.TryGetProperty("@odata.nextLink", out var nl) ? nl.GetString() : null;
            message.Response = new Commands.MailCollectionResponse { Items = messages, TotalCount = messages.Count, NextLink = nextLink };
        }
        else
        {
            var resp = await client.GetAsync($"{_clients.GmailMe}/messages?q={Uri.EscapeDataString(message.Query)}&maxResults={message.Top}", ct);
            await MailPlugin.EnsureSuccess(resp, ct);
            var doc = SafeJson.Parse(await resp.Content.ReadAsStringAsync(ct));
            var ids = new List<System.Text.Json.JsonDocument>();
            if (doc.RootElement.TryGetProperty("messages", out var ml))
            {
                // Take(Top) caps the follow-up requests at Top even if the list returned more
                // entries. With Top 20 and 25 entries listed, 20 metadata calls are made.
                foreach (var m in ml.EnumerateArray().Take(message.Top))
                {
                    var gid = m.GetProperty("id").GetString()!;
                    var item = await client.GetAsync($"{_clients.GmailMe}/messages/{gid}?format=metadata&metadataHeaders=Subject&metadataHeaders=From&metadataHeaders=Date", ct);
                    // A failed metadata fetch is skipped without raising an error, so TotalCount
                    // can be smaller than the number of listed hits.
                    if (item.IsSuccessStatusCode) ids.Add(SafeJson.Parse(await item.Content.ReadAsStringAsync(ct)));
                }
            }
            // Gmail results carry only the Subject, From and Date headers, and no NextLink.
            message.Response = new Commands.MailCollectionResponse { Items = ids, TotalCount = ids.Count };
        }
    }
}
