/*
 * Fetches one message by Id through the connection's API and stores the parsed response body,
 * unchanged, as the command's Response.
 */
using ValraVan.SharedKernel;

namespace ValraVan.Plugin.Mail.Handlers;

/// <summary>Handles the 'read' mail command.</summary>
public sealed class MailReadHandler : Dispatch.ISendHandler<Commands.MailReadCommand>
{
    private readonly MailClientFactory _clients;

    public MailReadHandler(MailClientFactory clients)
    {
        _clients = clients;
    }

    public async Task HandleAsync(Commands.MailReadCommand message, CancellationToken ct)
    {
        var (http, graph, baseUrl) = await _clients.CreateAsync(message.Context, message.Connection, ct);

        if (graph)
        {
            // The Id is escaped on the Graph path, and EnsureSuccess is awaited before the body is
            // parsed.
            var resp = await http.GetAsync($"{baseUrl}/messages/{Uri.EscapeDataString(message.Id)}", ct);
            await MailPlugin.EnsureSuccess(resp, ct);
            message.Response = SafeJson.Parse(await resp.Content.ReadAsStringAsync(ct));
        }
        else
        {
            // format=full asks Gmail for the whole message, including headers and body parts,
            // rather than metadata only.
            var resp = await http.GetAsync($"{_clients.GmailMe}/messages/{message.Id}?format=full", ct);
            await MailPlugin.EnsureSuccess(resp, ct);
            message.Response = SafeJson.Parse(await resp.Content.ReadAsStringAsync(ct));
        }
    }
}
