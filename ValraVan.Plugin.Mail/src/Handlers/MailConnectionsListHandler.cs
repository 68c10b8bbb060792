using System.Text.Json;
using Dispatch;
using ValraVan.SharedKernel;
using ValraVan.Plugin.Mail.Commands;

namespace ValraVan.Plugin.Mail.Handlers;

public sealed class MailConnectionsListHandler : ISendHandler<MailConnectionsListCommand>
{
    private readonly MailClientFactory _clients;

    public MailConnectionsListHandler(MailClientFactory clients) => _clients = clients;

    public async Task HandleAsync(MailConnectionsListCommand message, CancellationToken ct)
    {
        // For a legacy document this lists the upgraded entry, named after its Email or "default".
        var document = await _clients.GetConnectionCredentialsAsync(message.Context, ct);

        var rows = document.Connections
            .Select(kvp => new
            {
                Name = kvp.Key,
                Provider = kvp.Value.Provider,
                Email = kvp.Value.Email,
                Status = kvp.Value.IsValid() ? "Configured" : "Invalid",
                // Which address mail under this connection goes out from: "Shared mailbox" rows send from the
                // mailbox's address, "Account" rows from the signed-in person's.
                Kind = string.IsNullOrWhiteSpace(kvp.Value.Mailbox) ? "Account" : "Shared mailbox",
                Sends = string.IsNullOrWhiteSpace(kvp.Value.Mailbox) ? kvp.Value.Email : kvp.Value.Mailbox,
                // A shared mailbox is read with its delegate's token, so the row shows both accounts — the
                // address being read and the sign-in doing the reading.
                ReadVia = string.IsNullOrWhiteSpace(kvp.Value.TokenSource) ? "own sign-in" : kvp.Value.TokenSource,
                // Round-trip ISO-8601 ("O"); null when the connection never recorded a timestamp.
                ConnectedAt = kvp.Value.ConnectedAt == default ? null : kvp.Value.ConnectedAt.ToString("O"),
                // DX-20: the scopes the account actually approved. A user can consent to a subset and Google
                // can withhold a scope the app asked for, which otherwise surfaces later as a confusing error
                // from Google rather than here where the mismatch is visible.
                GrantedScopes = kvp.Value.GrantedScopes.Count == 0
                    ? "not recorded"
                    : string.Join(", ", kvp.Value.GrantedScopes)
            })
            .ToList();

        // Round-trip through a JsonDocument so the response is a normal JsonElement in the shape the
        // dashboard's table component expects.
        message.Response = SafeJson.Parse(JsonSerializer.Serialize(rows));
    }
}
