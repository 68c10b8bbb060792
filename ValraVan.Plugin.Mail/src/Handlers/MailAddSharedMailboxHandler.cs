using System.Net.Http;
using Dispatch;
using ValraVan.Plugin.Abstractions;
using ValraVan.Plugin.Mail.Arrival;
using ValraVan.Plugin.Mail.Commands;
using ValraVan.Plugin.SDK;

namespace ValraVan.Plugin.Mail.Handlers;

/// <summary>
/// Adds a shared mailbox as a connection that reads with a connected account's own token.
/// </summary>
/// <remarks>
/// Access to a shared mailbox in Microsoft 365 is delegated — a member of the mailbox is allowed to read it, and
/// the same sign-in then reads both mailboxes. The mailbox is saved as a connection that borrows that account's
/// token, and is addressed through its own Graph path, so a reply still leaves from the mailbox it was read from.
/// </remarks>
public sealed class MailAddSharedMailboxHandler : ISendHandler<MailAddSharedMailboxCommand>
{
    private readonly MailClientFactory _clients;
    private readonly MailPollTargets? _pollTargets;

    public MailAddSharedMailboxHandler(MailClientFactory clients, MailPollTargets? pollTargets = null)
    {
        _clients = clients;
        _pollTargets = pollTargets;
    }

    public async Task HandleAsync(MailAddSharedMailboxCommand message, CancellationToken ct)
    {
        // A null address is treated as empty so that it fails the check below with
        // ADDRESS_REQUIRED rather than throwing a null reference.
        var address = (message.Address ?? string.Empty).Trim();

        if (string.IsNullOrWhiteSpace(address) || !address.Contains('@', StringComparison.Ordinal))
        {
            throw new PluginException("A shared mailbox is named by its address, e.g. support@contoso.com.", "ADDRESS_REQUIRED");
        }

        var document = await _clients.GetConnectionCredentialsAsync(message.Context, ct);
        // The account is resolved before the duplicate check, so a user with no usable account
        // gets NO_ACCOUNT_CONNECTED even when the address is already present.
        var account = ResolveAccount(document, message.Account);

        if (document.Connections.ContainsKey(address))
        {
            throw new PluginException($"Mailbox '{address}' is already connected.", "CONNECTION_EXISTS");
        }

        // The Graph read happens before anything is written, so a mailbox that cannot be reached
        // never reaches the stored document.
        await EnsureReachableAsync(message, address, ct);

        document.Connections[address] = new MailConnection
        {
            // Provider and credential both follow the account that holds the token: every Graph call carries
            // it whether it reads the account's own mail or a shared one's.
            Provider = document.Connections[account].Provider,
            Mailbox = address,
            TokenSource = account,
            Email = address,
            ConnectedAt = DateTime.UtcNow
        };

        await _clients.SaveConnectionCredentialsAsync(message.Context, document, ct);

        _pollTargets?.Add(message.Context.TenantId, message.Context.UserId, message.Context.Email ?? string.Empty);
        message.Success = true;
    }

    /// <summary>
    /// Picks the connected account the shared mailbox will read through.
    /// </summary>
    /// <remarks>
    /// Naming one is required only when there is a choice to make. A sharing relationship is per account, so a
    /// second connected account might not be allowed into the same mailbox — guessing between them would save a
    /// connection that fails on its first poll.
    /// </remarks>
    private static string ResolveAccount(MailConnectionCredentials document, string requested)
    {
        // Only connections that hold their own token qualify: a shared mailbox cannot lend its
        // borrowed token to another shared mailbox, which keeps TokenSource exactly one hop deep.
        var accounts = document.Connections
            .Where(kvp => string.IsNullOrWhiteSpace(kvp.Value.TokenSource) && kvp.Value.IsValid())
            .Select(kvp => kvp.Key)
            .ToList();

        if (accounts.Count == 0)
        {
            throw new PluginException(
                "Connect an account first. A shared mailbox is read with a member's delegated access — it has no sign-in of its own.",
                "NO_ACCOUNT_CONNECTED");
        }

        if (string.IsNullOrWhiteSpace(requested))
        {
            // With no account named, the first one in dictionary enumeration order is chosen.
            return accounts[0];
        }

        if (!accounts.Contains(requested, StringComparer.Ordinal))
        {
            throw new PluginException(
                $"'{requested}' is not a connected account. Connected: {string.Join(", ", accounts)}.",
                "ACCOUNT_NOT_FOUND");
        }

        return requested;
    }

    /// <summary>
    /// Proves access by reading the mailbox's Inbox: any delegate of a mailbox can see it, so a 200 here
    /// is the sharing grant needed to save it — and a refusal tells the user what went wrong (no such mailbox,
    /// no access to it, or an expired sign-in) instead of saving a connection that fails on its first poll.
    /// </summary>
    private async Task EnsureReachableAsync(MailAddSharedMailboxCommand message, string address, CancellationToken ct)
    {
        // This passes the resolved account, the same one saved as TokenSource, so the read is made
        // with the token the saved connection will borrow.
        var document = await _clients.GetConnectionCredentialsAsync(message.Context, ct);
        var (http, microsoft, _) = await _clients.CreateAsync(message.Context, ResolveAccount(document, message.Account), ct);

        if (!microsoft)
        {
            throw new PluginException("Shared mailboxes are a Microsoft 365 feature; this account is not a Microsoft one.", "NOT_SUPPORTED");
        }

        var response = await http.GetAsync($"{_clients.RootFor(address)}/mailFolders/inbox", ct);

        if (response.IsSuccessStatusCode)
        {
            return;
        }

        var refusal = (int)response.StatusCode switch
        {
            404 => $"Microsoft 365 has no mailbox '{address}'. Check the address.",
            403 => $"'{address}' exists, but this account has no delegate access to it. Add the account as a member of the shared mailbox in Exchange, then try again.",
            401 => "The connected account's access has expired. Reconnect it and try again.",
            _ => $"Microsoft 365 refused a read of '{address}' ({(int)response.StatusCode})."
        };

        throw new PluginException(refusal, "SHARED_MAILBOX_UNREACHABLE");
    }
}
