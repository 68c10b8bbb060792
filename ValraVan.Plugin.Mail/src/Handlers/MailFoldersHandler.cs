/*
 * Lists the folders of a Microsoft mailbox or the labels of a Gmail account for the connection
 * named in the command. Each entry of the provider's array becomes its own JSON document in the
 * response.
 */
using Dispatch;
using ValraVan.SharedKernel;
using ValraVan.Plugin.Mail.Commands;

namespace ValraVan.Plugin.Mail.Handlers;

public sealed class MailFoldersHandler : ISendHandler<MailFoldersCommand>
{
    private readonly MailClientFactory _clients;

    public MailFoldersHandler(MailClientFactory clients) => _clients = clients;

    public async Task HandleAsync(MailFoldersCommand message, CancellationToken ct)
    {
        var (client, isMicrosoft, root) = await _clients.CreateAsync(message.Context, connectionName: message.Connection, ct);

        if (isMicrosoft)
        {
            // $top=50 asks Graph for at most 50 folders, and no further page is requested, so a
            // mailbox with more than 50 returns only the first 50.
            var response = await client.GetAsync($"{root}/mailFolders?$top=50", ct);
            await MailPlugin.EnsureSuccess(response, ct);

            var content = await response.Content.ReadAsStringAsync(ct);
            var root2 = SafeJson.Parse(content).RootElement;
            var items = new List<System.Text.Json.JsonDocument>();
            // A reply without a value array leaves the list empty, which gives TotalCount 0 rather
            // than an error.
            if (root2.TryGetProperty("value", out var value))
            {
                foreach (var f in value.EnumerateArray())
                {
                    items.Add(SafeJson.Parse(f.GetRawText()));
                }
            }

            // TotalCount is the number of items returned here, not a count the provider reports.
            message.Response = new MailCollectionResponse { Items = items, TotalCount = items.Count };
        }
        else
        {
            var response = await client.GetAsync($"{_clients.GmailMe}/labels", ct);
            await MailPlugin.EnsureSuccess(response, ct);

            var content = await response.Content.ReadAsStringAsync(ct);
            var root2 = SafeJson.Parse(content).RootElement;
            var items = new List<System.Text.Json.JsonDocument>();
            if (root2.TryGetProperty("labels", out var labels))
            {
                foreach (var l in labels.EnumerateArray())
                {
                    items.Add(SafeJson.Parse(l.GetRawText()));
                }
            }

            message.Response = new MailCollectionResponse { Items = items, TotalCount = items.Count };
        }
    }
}
