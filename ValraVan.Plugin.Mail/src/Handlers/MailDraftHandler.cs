/*
 * Creates an unsent draft in the mailbox picked by the command's connection name, through Graph
 * for Microsoft accounts and the Gmail API otherwise, and returns the provider's JSON reply as the
 * response.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using Dispatch;
using ValraVan.Plugin.Mail.Internal;
using ValraVan.SharedKernel;
using ValraVan.Plugin.Mail.Commands;

namespace ValraVan.Plugin.Mail.Handlers;

public sealed class MailDraftHandler : ISendHandler<MailDraftCommand>
{
    private readonly MailClientFactory _clients;

    public MailDraftHandler(MailClientFactory clients) => _clients = clients;

    public async Task HandleAsync(MailDraftCommand message, CancellationToken ct)
    {
        var (client, isMicrosoft, root) = await _clients.CreateAsync(message.Context, connectionName: message.Connection, ct);

        if (isMicrosoft)
        {
            var draft = new
            {
                subject = message.Subject,
                body = new { contentType = "Text", content = message.Body },
                toRecipients = new[] { new { emailAddress = new { address = message.To } } }
            };
            // Posting to the root's messages collection saves the draft in the connection's own
            // mailbox, so a shared mailbox's draft lands there rather than in the delegate's.
            var response = await client.PostAsJsonAsync($"{root}/messages", draft, ct);
            await MailPlugin.EnsureSuccess(response, ct);
            message.Response = SafeJson.Parse(await response.Content.ReadAsStringAsync(ct));
        }
        else
        {
            // Gmail takes the whole message as one base64url-encoded MIME string, and it is always
            // addressed through GmailMe, since the root path only applies to Graph.
            var raw = GmailMime.ToBase64Url(GmailMime.Build(message.To, message.Subject, message.Body));
            var response = await client.PostAsJsonAsync(
                $"{_clients.GmailMe}/drafts",
                new { message = new { raw } }, ct);
            await MailPlugin.EnsureSuccess(response, ct);
            message.Response = SafeJson.Parse(await response.Content.ReadAsStringAsync(ct));
        }
    }
}
