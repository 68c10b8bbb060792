using Dispatch;
using ValraVan.Plugin.Abstractions;
using ValraVan.Plugin.Mail.Arrival;
using ValraVan.Plugin.Mail.Commands;
using ValraVan.Plugin.SDK;

namespace ValraVan.Plugin.Mail.Handlers;

/// <summary>Saves one account under the name the user gave it. The provider's tokens are already in the command.</summary>
public sealed class MailAddConnectionHandler : ISendHandler<MailAddConnectionCommand>
{
    private readonly MailClientFactory _clients;
    private readonly MailPollTargets? _pollTargets;

    public MailAddConnectionHandler(MailClientFactory clients, MailPollTargets? pollTargets = null)
    {
        _clients = clients;
        _pollTargets = pollTargets;
    }

    public async Task HandleAsync(MailAddConnectionCommand message, CancellationToken ct)
    {
        var document = await _clients.GetConnectionCredentialsAsync(message.Context, ct);

        // Names are matched ordinally and exactly, so "Work" and "work" can both be saved as
        // separate connections.
        if (document.Connections.ContainsKey(message.Name))
        {
            throw new PluginException($"Connection '{message.Name}' already exists.", "CONNECTION_EXISTS");
        }

        // No RefreshToken or ExpiresAt is stored here, so RefreshIfExpiredAsync returns early for
        // this connection and its access token is never renewed.
        document.Connections[message.Name] = new MailConnection
        {
            Provider = message.Provider,
            AccessToken = message.AccessToken,
            Email = message.Email,
            ConnectedAt = DateTime.UtcNow
        };

        await _clients.SaveConnectionCredentialsAsync(message.Context, document, ct);

        // The connection is saved first — enrolling a caller whose document failed to write would
        // leave them registered as polled with nothing behind them.
        _pollTargets?.Add(message.Context.TenantId, message.Context.UserId, message.Context.Email ?? string.Empty);
        // Success is only set once the document is saved; a duplicate name or a failed write
        // throws before this line.
        message.Success = true;
    }
}
