using System.Net.Http.Headers;
using ValraVan.SharedKernel;
using ValraVan.Plugin.Abstractions;
using ValraVan.Plugin.Abstractions.OAuth;
using ValraVan.Plugin.SDK;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace ValraVan.Plugin.Mail.Handlers;

/// <summary>
/// Creates mail clients and loads each account's stored credentials.
/// Works off the caller's own document — the one written when they
/// connected their own account.
/// </summary>
public sealed class MailClientFactory
{
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly IUserCredentialResolver _credentialResolver;
    private readonly MailPluginOptions _options;
    private readonly ILogger<MailClientFactory> _logger;
    private readonly IPluginOAuthFlowService? _oauth;

    public sealed record MailTarget(HttpClient Client, bool IsMicrosoft, string Root);
    public string GraphMe => _options.GraphMe;
    public string GmailMe => _options.GmailMe;

    public MailClientFactory(IHttpClientFactory httpClientFactory, IUserCredentialResolver credentialResolver, IOptions<MailPluginOptions> options, ILogger<MailClientFactory> logger, IPluginOAuthFlowService? oauth = null)
    {
        _httpClientFactory = httpClientFactory;
        _credentialResolver = credentialResolver;
        _options = options.Value;
        _logger = logger;
        _oauth = oauth;
    }

    /// <summary>
    /// Builds an HTTP client for the caller, resolving the mailbox from the caller's OWN document.
    /// </summary>
    /// <remarks>
    /// A caller with no valid mailbox of their own gets <c>CREDENTIALS_NOT_CONFIGURED</c> and connects one.
    /// </remarks>
    public async Task<MailTarget> CreateAsync(ScopeContext context, string? connectionName = null, CancellationToken ct = default)
    {
        // Used only when the document holds no connections and the top-level credential is used
        // instead.
        var defaultIsMicrosoft = _options.Provider.Equals("microsoft", StringComparison.OrdinalIgnoreCase);

        var document = await GetConnectionCredentialsAsync(context, ct);

        if (document.Connections.Count > 0)
        {
            // Connections are keyed by account now.
            //
            // A requested name that matches nothing falls back to "first connection" rather than 404-ing,
            // because existing callers pass the default mailbox ("me") as the name. Treating that as an
            // error would break them for no user benefit.
            var conn = !string.IsNullOrEmpty(connectionName)
                       && document.Connections.TryGetValue(connectionName, out var specific)
                ? specific
                : document.Connections.Values.First();

            if (!conn.IsValid())
            {
                // This covers a chosen connection whose own check fails. For a shared mailbox,
                // conn is the mailbox entry, and its IsValid result decides this before the token
                // holder is looked at.
                throw new Plugin.SDK.PluginException("Mail connection has invalid credentials.", "CREDENTIALS_NOT_CONFIGURED");
            }

            // A shared mailbox is read with the connected account's own token: the same sign-in is both the way
            // in and the way to reply. The connection named by its TokenSource holds that token — the mailbox
            // itself has no sign-in.
            var holder = conn;

            if (!string.IsNullOrWhiteSpace(conn.TokenSource))
            {
                // Removing an account leaves its shared mailboxes in place; they fail here until
                // the user reconnects it or removes them.
                if (!document.Connections.TryGetValue(conn.TokenSource, out var account))
                {
                    throw new PluginException(
                        $"Mailbox '{conn.Mailbox ?? connectionName}' is read through the account " +
                        $"'{conn.TokenSource}', which is no longer connected. Reconnect it, or " +
                        "remove this mailbox.",
                        "TOKEN_SOURCE_MISSING");
                }

                holder = account;
            }

            // DX-33: renew the token BEFORE it is used. Shared mailboxes borrow the same token, so one
            // refresh here keeps them alive too.
            await RefreshIfExpiredAsync(context, document, holder, ct).ConfigureAwait(false);

            var holderIsMicrosoft = holder.Provider.Equals("microsoft", StringComparison.OrdinalIgnoreCase);
            // The client name is built from the user and the holder's provider, so a shared
            // mailbox gets the same named client as the account whose token it uses.
            var client = _httpClientFactory.CreateClient($"mail-{context.UserId}-{holder.Provider}");
            // The header always carries the holder's token, even when the request targets a shared
            // mailbox.
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", holder.AccessToken);
            client.Timeout = _options.Timeout;

            // A shared mailbox is addressed through its owner, so its messages, folders and sends are all the
            // mailbox's own — the delegate's inbox is never what was asked for.
            var root = RootFor(conn.Mailbox);

            return new MailTarget(client, holderIsMicrosoft, root);
        }

        // This is reached only when the document has no connections, which
        // GetConnectionCredentialsAsync returns when there is no valid legacy credential either.
        var credentials = await _credentialResolver.GetAsync<MailCredentials>(context, "mail", ct);
        if (credentials == null || !credentials.IsValid())
        {
            throw new Plugin.SDK.PluginException("No mail credentials configured.", "CREDENTIALS_NOT_CONFIGURED");
        }

        var fallbackClient = _httpClientFactory.CreateClient($"mail-{context.UserId}");
        fallbackClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", credentials.AccessToken);
        fallbackClient.Timeout = _options.Timeout;

        // The fallback always addresses /me; it never goes through a shared mailbox.
        return new MailTarget(fallbackClient, defaultIsMicrosoft, GraphMe);
    }

    /// <summary>
    /// Base Graph path for acting on a mailbox.
    /// </summary>
    /// <remarks>
    /// A connection with no mailbox is the caller's own account (<c>/me</c>); one that names a mailbox
    /// is addressed through its owner (<c>/users/{mailbox}</c>), which is what Microsoft 365 calls
    /// reading a shared mailbox with delegated access.
    /// </remarks>
    public string RootFor(string? mailbox)
        // Escaped, since the mailbox is interpolated into a URL. '@' is the part that would otherwise break —
        // Graph expects it as %40 in the path.
        => string.IsNullOrWhiteSpace(mailbox) ? GraphMe : $"{_options.GraphBaseUrl}/users/{Uri.EscapeDataString(mailbox)}";

    /// <summary>
    /// The caller's mail document, upgraded to the shape that can hold more than one account.
    /// </summary>
    /// <remarks>
    /// Documents written before connection profiles existed hold one credential at the top level.
    /// Without this shim every such user would lose the account they had connected.
    /// </remarks>
    public async Task<MailConnectionCredentials> GetConnectionCredentialsAsync(ScopeContext context, CancellationToken ct)
    {
        var document = await _credentialResolver.GetAsync<MailConnectionCredentials>(context, "mail", ct);

        // A document that exists but has an empty Connections map falls through to the legacy
        // read, the same as a missing one.
        if (document is { Connections.Count: > 0 })
        {
            return document;
        }

        var legacy = await _credentialResolver.GetAsync<MailCredentials>(context, "mail", ct);

        if (legacy == null || !legacy.IsValid())
        {
            // Callers see an empty document rather than null, so Connections can always be
            // enumerated.
            return new MailConnectionCredentials();
        }

        var upgraded = new MailConnectionCredentials();
        // The upgraded document is not saved here; the upgrade runs again on each read until some
        // handler saves the document.
        upgraded.Connections[string.IsNullOrWhiteSpace(legacy.Email) ? "default" : legacy.Email] = new MailConnection
        {
            Provider = string.IsNullOrWhiteSpace(legacy.Provider) ? _options.Provider : legacy.Provider,
            AccessToken = legacy.AccessToken,
            RefreshToken = legacy.RefreshToken,
            Email = legacy.Email,
            ExpiresAt = legacy.ExpiresAt,
            ConnectedAt = legacy.ConnectedAt ?? default,
            GrantedScopes = legacy.Scopes ?? new List<string>()
        };

        _logger.LogInformation("Adopted a legacy single-credential mail document as one connection for user {User}",
            context.UserId);

        return upgraded;
    }

    /// <summary>Renew a connection's access token, when it has one and it is about to lapse.</summary>
    private async Task RefreshIfExpiredAsync(
        ScopeContext context,
        MailConnectionCredentials document,
        MailConnection connection,
        CancellationToken ct)
    {
        if (_oauth is null)
        {
            // Not wired: use the stored token as-is.
            return;
        }

        if (string.IsNullOrWhiteSpace(connection.RefreshToken))
        {
            return;
        }

        // A default ExpiresAt means the expiry is unknown, and the token is never refreshed. With
        // a 10:00 expiry, renewal starts from 09:55.
        if (connection.ExpiresAt == default || DateTime.UtcNow < connection.ExpiresAt - EarlyRefresh)
        {
            return;
        }

        try
        {
            var result = await _oauth.RefreshTokenAsync(
                    connection.Provider, connection.RefreshToken, context.TenantId, ct)
                .ConfigureAwait(false);

            if (!result.Success || string.IsNullOrWhiteSpace(result.AccessToken))
            {
                _logger.LogWarning(
                    "Could not renew the {Provider} token for a mail connection: {Error}",
                    connection.Provider, result.Error ?? "no access token returned");
                return;
            }

            // This mutates the holder object inside document, which is why saving document below
            // persists the new token.
            connection.AccessToken = result.AccessToken;

            // A refreshed access token may come with a rotated refresh token; keep the one we had otherwise
            // — replacing it with nothing would cost the account its ability to renew at all.
            if (!string.IsNullOrWhiteSpace(result.RefreshToken))
            {
                connection.RefreshToken = result.RefreshToken;
            }

            if (result.ExpiresAt is { } expiry)
            {
                connection.ExpiresAt = expiry;
            }

            // The save also writes every other connection in the document as it was loaded.
            await SaveConnectionCredentialsAsync(context, document, ct).ConfigureAwait(false);

            _logger.LogInformation(
                "Renewed the {Provider} access token for mail connection {Email}",
                connection.Provider, connection.Email);
        }
        catch (Exception ex)
        {
            // Proceed with the stored token: one failed renewal should not take a request down. The result
            // will be clear enough on its own — the provider's call fails with the provider's own error.
            _logger.LogWarning(ex, "Renewing the mail access token threw; using the stored token as-is");
        }
    }

    /// <summary>Renew a few minutes early, so a request never leaves carrying a token a second from dying.</summary>
    private static readonly TimeSpan EarlyRefresh = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Writes the connection document back and drops the resolver's cached copy of it. Without the
    /// invalidation the next request reads a document that no longer names the account it just added.
    /// </summary>
    public async Task SaveConnectionCredentialsAsync(ScopeContext context, MailConnectionCredentials credentials, CancellationToken ct)
    {
        // If SetAsync throws, the cache is not invalidated and the exception reaches the caller.
        await _credentialResolver.SetAsync(context, "mail", credentials, ct);
        _credentialResolver.InvalidateCache(context, "mail");
    }
}
