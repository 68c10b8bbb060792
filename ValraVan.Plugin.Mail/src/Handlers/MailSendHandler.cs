/*
 * Sends a plain-text message to a single recipient through Graph's sendMail or Gmail's send
 * endpoint. Success is set after EnsureSuccess returns for the request.
 */
using System.Net.Http.Json;

namespace ValraVan.Plugin.Mail.Handlers;

/// <summary>Handles the 'send' mail command.</summary>
public sealed class MailSendHandler : Dispatch.ISendHandler<Commands.MailSendCommand>
{
    private readonly MailClientFactory _clients;

    public MailSendHandler(MailClientFactory clients)
    {
        _clients = clients;
    }

    public async Task HandleAsync(Commands.MailSendCommand message, CancellationToken ct)
    {
        var (http, graph, baseUrl) = await _clients.CreateAsync(message.Context, message.Connection, ct);

        if (graph)
        {
            // Graph takes the message as JSON: contentType Text keeps the body unformatted, and To
            // becomes the only entry in toRecipients.
            var graphMessage = new
            {
                subject = message.Subject,
                body = new { contentType = "Text", content = message.Body },
                toRecipients = new[] { new { emailAddress = new { address = message.To } } }
            };
            var resp = await http.PostAsJsonAsync($"{baseUrl}/sendMail", new { message = graphMessage }, ct);
            await MailPlugin.EnsureSuccess(resp, ct);
            message.Success = true;
        }
        else
        {
            // Gmail needs a whole MIME message encoded as base64url. The two null arguments are
            // the slots MailReplyHandler fills with the original's Message-ID and References
            // headers.
            var raw = ValraVan.Plugin.Mail.Internal.GmailMime.ToBase64Url(
                ValraVan.Plugin.Mail.Internal.GmailMime.Build(message.To, message.Subject, message.Body, null, null));

            var resp = await http.PostAsJsonAsync($"{_clients.GmailMe}/messages/send", new { raw }, ct);
            await MailPlugin.EnsureSuccess(resp, ct);
            message.Success = true;
        }
    }
}
