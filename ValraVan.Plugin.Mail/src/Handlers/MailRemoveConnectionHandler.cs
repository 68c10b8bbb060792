using ValraVan.Plugin.Mail.Arrival;
using ValraVan.Plugin.SDK;

namespace ValraVan.Plugin.Mail.Handlers;

/// <summary>Handles the 'remove_connection' mail command.</summary>
public sealed class MailRemoveConnectionHandler : Dispatch.ISendHandler<Commands.MailRemoveConnectionCommand>
{
    private readonly MailClientFactory _clients;
    private readonly MailPollTargets? _pollTargets;

    /// <summary>
    /// <paramref name="pollTargets"/> is optional for the same reason it is on the
    /// add handlers: it only needs unwinding on paths that have a registered poller.
    /// </summary>
    public MailRemoveConnectionHandler(MailClientFactory clients, MailPollTargets? pollTargets = null)
    {
        _clients = clients;
        _pollTargets = pollTargets;
    }

    public async Task HandleAsync(Commands.MailRemoveConnectionCommand message, CancellationToken ct)
    {
        var creds = await _clients.GetConnectionCredentialsAsync(message.Context, ct);
        // Names are matched exactly as stored; an unknown name fails here before anything is
        // changed.
        if (!creds.Connections.ContainsKey(message.Name))
            throw new PluginException($"Connection '{message.Name}' not found.", "CONNECTION_NOT_FOUND");

        // A shared mailbox borrows this account's token, so removing the account
        // would leave those mailboxes unreadable with no way to say why.  ValraVan
        // does not link the two programmatically, so nothing else would have caught it.
        var borrowers = creds.Connections
            .Where(kvp => string.Equals(kvp.Value.TokenSource, message.Name, StringComparison.Ordinal))
            .Select(kvp => kvp.Key)
            .OrderBy(name => name, StringComparer.Ordinal)
            .ToList();
        // Borrowers are sorted ordinally so the error lists them in a stable order across calls.
        if (borrowers.Count > 0)
            throw new PluginException(
                $"'{message.Name}' is the account that reads {borrowers.Count} shared " +
                $"mailbox(es): {string.Join(", ", borrowers)}. Removing it would leave them " +
                "unreadable. Remove those mailboxes first, or reconnect the account to keep them.",
                "CONNECTION_IN_USE");

        // Removal is persisted before the poll target is touched, so a failed save leaves polling
        // in place for the connection that still exists.
        creds.Connections.Remove(message.Name);
        await _clients.SaveConnectionCredentialsAsync(message.Context, creds, ct);

        // With no connections left there is nothing to poll, so drop the poll target.
        if (creds.Connections.Count == 0)
            _pollTargets?.Remove(message.Context.TenantId, message.Context.UserId);

        message.Success = true;
    }
}
