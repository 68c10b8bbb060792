/*
 * Reports how many mail connections the caller has, in total and per provider. It reads the same
 * connection document the other handlers use, so a caller whose only credential is the older
 * single-account form still counts as one connection.
 */
using System.Text.Json;
using Dispatch;
using ValraVan.SharedKernel;
using ValraVan.Plugin.Mail.Commands;

namespace ValraVan.Plugin.Mail.Handlers;

public sealed class MailConnectionStatsHandler : ISendHandler<MailConnectionStatsCommand>
{
    private readonly MailClientFactory _clients;

    public MailConnectionStatsHandler(MailClientFactory clients) => _clients = clients;

    public async Task HandleAsync(MailConnectionStatsCommand message, CancellationToken ct)
    {
        // Count the caller's accounts by provider.
        var documented = await _clients.GetConnectionCredentialsAsync(message.Context, ct);

        var microsoft = 0;
        var google = 0;

        // Providers are matched ignoring case. A connection under any other provider counts only
        // in Total, so Total can exceed Microsoft plus Google.
        foreach (var connection in documented.Connections.Values)
        {
            if (connection.Provider.Equals("microsoft", StringComparison.OrdinalIgnoreCase))
            {
                microsoft++;
            }
            else if (connection.Provider.Equals("google", StringComparison.OrdinalIgnoreCase))
            {
                google++;
            }
        }

        message.Response = new MailStatsResponse
        {
            Total = documented.Connections.Count,
            Microsoft = microsoft,
            Google = google
        };
    }
}
