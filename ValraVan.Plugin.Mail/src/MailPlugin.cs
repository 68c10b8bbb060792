/*
 * Sends mail requests to either Microsoft Graph or the Gmail REST API, and keeps a per-user set of
 * named mailbox connections in the host's credential store. OnExecuteAsync resolves an action name
 * and handles connection-management actions directly against the stored MailConnectionCredentials.
 * For mail actions it first builds a bearer-token HttpClient through GetConfiguredClient, whose
 * provider flag picks the Graph or Gmail branch. Most HTTP responses go through EnsureSuccess,
 * which turns a failed status into a PluginException. List results are reparsed item by item with
 * SafeJson before Ok or Collection wraps them. GetPages describes the settings page, whose grids
 * and actions call the connection actions by name.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using ValraVan.Plugin.Abstractions;
using ValraVan.Plugin.Abstractions.UI;
using ValraVan.Plugin.SDK;
using ValraVan.SharedKernel;

namespace ValraVan.Plugin.Mail;

/// <summary>
/// Communication Hub Mail plugin — search, read, list, and draft emails
/// via Microsoft Graph (Outlook) and Gmail API.
/// Supports N:M user→mailbox connections for shared and personal mailboxes.
/// Each mail operation requires a user-specific access token.
///
/// Options: Provider ("microsoft" or "google"), DefaultPageSize, Timeout, MaxBodyLength.
/// </summary>
public sealed class MailPlugin : PluginBase, IPluginPageProvider
{
    /// <summary>
    /// GetConfiguredClient creates a named client from this factory on each mail request, then sets
    /// that client's Authorization header and Timeout.
    /// </summary>
    private readonly IHttpClientFactory _httpClientFactory;
    /// <summary>
    /// The options value is read once, in the constructor. It supplies Provider, the GraphMe and
    /// GmailMe base URLs, DefaultPageSize, Timeout and MaxBodyLength.
    /// </summary>
    private readonly MailPluginOptions _options;
    private readonly ILogger<MailPlugin> _logger;
    /// <summary>
    /// This store is optional. Credentials() throws CredentialsNotConfigured when it is null, so
    /// adding and removing connections fail without it, while listing and stats never call it.
    /// </summary>
    private readonly IUserCredentialResolver? _credentials;

    /// <summary>
    /// The resolver defaults to null, so the plugin can be built without a credential store.
    /// </summary>
    public MailPlugin(IHttpClientFactory httpClientFactory, IOptions<MailPluginOptions> options, ILogger<MailPlugin> logger,
        IUserCredentialResolver? credentials = null)
        : base("mail", "Mail — search, read, list, draft and send email via Microsoft Graph and Gmail", "0.1.0",
            knowledgeStore: null, logger: logger)
    {
        _httpClientFactory = httpClientFactory;
        _options = options.Value;
        _logger = logger;
        _credentials = credentials;
    }

    /// <summary>
    /// ResolveAction maps each of these three operations to a default action when the request
    /// carries no explicit "action".
    /// </summary>
    public override IReadOnlyList<PluginOperation> SupportedOperations { get; } =
    [
        PluginOperation.Execute, PluginOperation.Discover, PluginOperation.Read
    ];

    /// <summary>
    /// An explicit action wins over the operation default. An unknown action throws UNKNOWN_ACTION
    /// only after the credential check, so a user with no credentials who sends "foo" gets
    /// CREDENTIALS_NOT_CONFIGURED instead.
    /// </summary>
    protected override async Task<PluginResult> OnExecuteAsync(PluginRequest request, CancellationToken ct)
    {
        var action = ResolveAction(request);

        // Connection management actions — handled before credential check
        // (user may not have connections yet when managing them)
        switch (action)
        {
            // The connection actions never call GetConfiguredClient, so they work for a user whose
            // stored connections are empty or invalid.
            case "add_connection":
                return await AddConnectionAsync(request, ct);
            case "remove_connection":
                return await RemoveConnectionAsync(request, ct);
            case "connections_list":
                return await ConnectionsListAsync(request, ct);
            case "connection_stats":
                return await ConnectionStatsAsync(request, ct);
        }

        // Email operations — require user-specific credentials
        var (client, isMicrosoft) = GetConfiguredClient(request);
        // A null client means no usable credentials. This is returned as a failed result, not
        // thrown.
        if (client is null)
            return Fail("No mail credentials configured.", "CREDENTIALS_NOT_CONFIGURED");

        // Only the Graph methods take this root. The Gmail methods read GmailMe from the options
        // themselves.
        var graphRoot = _options.GraphMe;

        // Each action has a Graph arm guarded by isMicrosoft, followed by an unguarded Gmail arm.
        // Any provider other than "microsoft" therefore goes to Gmail; a connection stored with
        // provider "imap", for example, is sent Gmail calls.
        return action switch
        {
            "search" when isMicrosoft => await MsSearchAsync(client, graphRoot, request, ct),
            "search" => await GmailSearchAsync(client, request, ct),
            "read" when isMicrosoft => await MsGetAsync(client, graphRoot, request, ct),
            "read" => await GmailGetAsync(client, request, ct),
            "list" when isMicrosoft => await MsListAsync(client, graphRoot, request, ct),
            "list" => await GmailListAsync(client, request, ct),
            "draft" when isMicrosoft => await MsDraftAsync(client, graphRoot, request, ct),
            "draft" => await GmailDraftAsync(client, request, ct),
            "send" when isMicrosoft => await MsSendAsync(client, graphRoot, request, ct),
            "send" => await GmailSendAsync(client, request, ct),
            "folders" when isMicrosoft => await MsFoldersAsync(client, graphRoot, ct),
            "folders" => await GmailLabelsAsync(client, ct),
            _ => throw new PluginException($"Unknown action: {action}. Valid: search, read, list, draft, send, folders, add_connection, remove_connection, connections_list, connection_stats", "UNKNOWN_ACTION"),
        };
    }

    /// <summary>
    /// An explicit action is lower-cased, so "Search" and "search" hit the same arm. With no
    /// action, Read maps to "read", Execute to "list", and Discover or any other operation to
    /// "search". For example, an Execute request without an action lists the inbox.
    /// </summary>
    private static string ResolveAction(PluginRequest request)
    {
        var action = Get<string?>(request, "action");
        if (!string.IsNullOrEmpty(action)) return action.ToLowerInvariant();

        return request.Operation switch
        {
            PluginOperation.Discover => "search",
            PluginOperation.Read => "read",
            PluginOperation.Execute => "list",
            _ => "search",
        };
    }

    // ── Microsoft Graph ────────────────────────────────────────

    private async Task<PluginResult> MsSearchAsync(HttpClient client, string graphRoot, PluginRequest request, CancellationToken ct)
    {
        // The search text "q" is required. There is no default query.
        var q = Require<string>(request, "q");
        // The page size falls back to DefaultPageSize when "top" is absent.
        var top = Get(request, "top", _options.DefaultPageSize);
        // The escaped query sits inside literal double quotes, as Graph's $search expects, and
        // $select limits each message to summary fields. For the query a b, the parameter becomes
        // $search="a%20b".
        var url = $"{graphRoot}/messages?$search=\"{Uri.EscapeDataString(q)}\"&$top={top}&$select=subject,from,receivedDateTime,bodyPreview,isRead";
        return await FetchMessagesAsync(client, url, ct);
    }

    private async Task<PluginResult> MsGetAsync(HttpClient client, string graphRoot, PluginRequest request, CancellationToken ct)
    {
        // The message id is required. It is escaped, so characters such as '/' or '=' in a
        // provider id stay inside one path segment.
        var id = Require<string>(request, "id");
        var url = $"{graphRoot}/messages/{Uri.EscapeDataString(id)}";
        var resp = await client.GetAsync(url, ct);
        await EnsureSuccess(resp, ct);
        var json = SafeJson.Parse(await resp.Content.ReadAsStringAsync(ct));
        // The full message is returned, but its body content is cut by TruncateBody when it is
        // longer than MaxBodyLength.
        return Ok(TruncateBody(json));
    }

    private async Task<PluginResult> MsListAsync(HttpClient client, string graphRoot, PluginRequest request, CancellationToken ct)
    {
        // The folder defaults to Graph's well-known name "inbox". A folder id from the folders
        // action also works, since the value is only escaped into the path.
        var folder = Get(request, "folder", "inbox");
        var top = Get(request, "top", _options.DefaultPageSize);
        // Messages come newest first, with the same summary fields as search. FetchMessagesAsync
        // passes on Graph's nextLink for later pages.
        var url = $"{graphRoot}/mailFolders/{Uri.EscapeDataString(folder)}/messages?$top={top}&$select=subject,from,receivedDateTime,bodyPreview,isRead&$orderby=receivedDateTime desc";
        return await FetchMessagesAsync(client, url, ct);
    }

    private async Task<PluginResult> MsDraftAsync(HttpClient client, string graphRoot, PluginRequest request, CancellationToken ct)
    {
        // The recipient, subject and body are all required. "to" is treated as one address.
        var to = Require<string>(request, "to");
        var subject = Require<string>(request, "subject");
        var body = Require<string>(request, "body");

        // PostAsJsonAsync serialises this anonymous object into Graph's message shape: a
        // plain-text body and a single recipient. A comma-separated "to" value is sent as one
        // address string.
        var draft = new
        {
            subject,
            body = new { contentType = "Text", content = body },
            toRecipients = new[] { new { emailAddress = new { address = to } } },
        };

        // Posting to the messages collection creates a draft and does not send it. The created
        // message JSON is returned as is, without body truncation.
        var resp = await client.PostAsJsonAsync($"{graphRoot}/messages", draft, ct);
        await EnsureSuccess(resp, ct);
        var json = await resp.Content.ReadAsStringAsync(ct);
        return Ok(SafeJson.Parse(json));
    }

    private async Task<PluginResult> MsSendAsync(HttpClient client, string graphRoot, PluginRequest request, CancellationToken ct)
    {
        var to = Require<string>(request, "to");
        var subject = Require<string>(request, "subject");
        var body = Require<string>(request, "body");

        // Unlike the draft, sendMail expects the message wrapped in a "message" property.
        var msg = new
        {
            message = new
            {
                subject,
                body = new { contentType = "Text", content = body },
                toRecipients = new[] { new { emailAddress = new { address = to } } },
            },
        };

        var resp = await client.PostAsJsonAsync($"{graphRoot}/sendMail", msg, ct);
        await EnsureSuccess(resp, ct);
        // The response body is not read. Success is reported as a fixed { sent = true } once
        // EnsureSuccess passes.
        return Ok(new { sent = true });
    }

    private async Task<PluginResult> MsFoldersAsync(HttpClient client, string graphRoot, CancellationToken ct)
    {
        // A single request asks Graph for at most 50 folders.
        var resp = await client.GetAsync($"{graphRoot}/mailFolders?$top=50", ct);
        await EnsureSuccess(resp, ct);
        var json = SafeJson.Parse(await resp.Content.ReadAsStringAsync(ct));

        // Each folder element is reparsed into its own JsonDocument. A response without a "value"
        // array gives an empty list.
        var list = json.RootElement.TryGetProperty("value", out var val)
            ? val.EnumerateArray().Select(f => SafeJson.Parse(f.GetRawText())).ToList()
            : [];
        return Collection(list, 0, 0, 0);
    }

    // ── Gmail API ──────────────────────────────────────────────

    private async Task<PluginResult> GmailSearchAsync(HttpClient client, PluginRequest request, CancellationToken ct)
    {
        var q = Require<string>(request, "q");
        var max = Get(request, "maxResults", _options.DefaultPageSize);

        // Gmail's list endpoint returns only message ids (and thread ids), so a second request per
        // id follows to get subject, sender and date.
        var url = $"{_options.GmailMe}/messages?q={Uri.EscapeDataString(q)}&maxResults={max}";
        var resp = await client.GetAsync(url, ct);
        await EnsureSuccess(resp, ct);
        var list = SafeJson.Parse(await resp.Content.ReadAsStringAsync(ct));

        // Fetch details for each message (metadata only)
        var items = new List<JsonDocument>();
        if (list.RootElement.TryGetProperty("messages", out var msgs))
        {
            // Take(max) caps the loop even if Gmail returns more ids than requested. With max 10,
            // that is at most 11 HTTP calls in total: one list and ten detail calls.
            foreach (var m in msgs.EnumerateArray().Take(max))
            {
                var id = m.GetProperty("id").GetString()!;
                var dUrl = $"{_options.GmailMe}/messages/{Uri.EscapeDataString(id)}?format=metadata&metadataHeaders=Subject&metadataHeaders=From&metadataHeaders=Date";
                var dResp = await client.GetAsync(dUrl, ct);
                // Failed detail calls are skipped without EnsureSuccess, so items can hold fewer
                // messages than ids were listed.
                if (dResp.IsSuccessStatusCode)
                    items.Add(SafeJson.Parse(await dResp.Content.ReadAsStringAsync(ct)));
            }
        }

        // The count passed is the number of details actually fetched, not the number of ids Gmail
        // listed.
        return Collection(items, items.Count, 0, max);
    }

    private async Task<PluginResult> GmailGetAsync(HttpClient client, PluginRequest request, CancellationToken ct)
    {
        var id = Require<string>(request, "id");
        // format=full returns the whole message payload. Unlike the Graph read, no TruncateBody is
        // applied.
        var url = $"{_options.GmailMe}/messages/{Uri.EscapeDataString(id)}?format=full";
        var resp = await client.GetAsync(url, ct);
        await EnsureSuccess(resp, ct);
        var json = await resp.Content.ReadAsStringAsync(ct);
        return Ok(SafeJson.Parse(json));
    }

    private async Task<PluginResult> GmailListAsync(HttpClient client, PluginRequest request, CancellationToken ct)
    {
        // Gmail filters by label id. "INBOX" is a system label; user labels need the id shown by
        // the folders action.
        var label = Get(request, "label", "INBOX");
        var max = Get(request, "maxResults", _options.DefaultPageSize);

        var url = $"{_options.GmailMe}/messages?labelIds={Uri.EscapeDataString(label)}&maxResults={max}";
        var resp = await client.GetAsync(url, ct);
        await EnsureSuccess(resp, ct);
        var json = SafeJson.Parse(await resp.Content.ReadAsStringAsync(ct));

        // Only the raw entries of the list response are returned, with no per-message detail
        // calls, unlike search.
        var list = json.RootElement.TryGetProperty("messages", out var msgs)
            ? msgs.EnumerateArray().Select(m => SafeJson.Parse(m.GetRawText())).ToList()
            : [];
        return Collection(list, list.Count, 0, max);
    }

    private static Task<PluginResult> GmailDraftAsync(HttpClient client, PluginRequest request, CancellationToken ct)
    {
        // Gmail draft creation requires base64 RFC-2822 encoding — complex.
        throw new PluginException("Gmail draft not yet implemented", "NOT_IMPLEMENTED");
    }

    private static Task<PluginResult> GmailSendAsync(HttpClient client, PluginRequest request, CancellationToken ct)
    {
        // Gmail send requires base64 RFC-2822 encoding — complex.
        throw new PluginException("Gmail send not yet implemented", "NOT_IMPLEMENTED");
    }

    /// <summary>
    /// Listing Gmail labels is the counterpart of the Graph folder list for the "folders" action.
    /// </summary>
    private async Task<PluginResult> GmailLabelsAsync(HttpClient client, CancellationToken ct)
    {
        var resp = await client.GetAsync($"{_options.GmailMe}/labels", ct);
        await EnsureSuccess(resp, ct);
        var json = SafeJson.Parse(await resp.Content.ReadAsStringAsync(ct));

        var list = json.RootElement.TryGetProperty("labels", out var labels)
            ? labels.EnumerateArray().Select(l => SafeJson.Parse(l.GetRawText())).ToList()
            : [];
        return Collection(list, 0, 0, 0);
    }

    // ── Connection management ──────────────────────────────────

    private IUserCredentialResolver Credentials() => _credentials
        ?? throw new PluginException("No credential store is available to the plugin.", PluginErrorCodes.CredentialsNotConfigured);

    /// <summary>
    /// Adds an OAuth connection (shared or personal mailbox) for the current user.
    /// </summary>
    private async Task<PluginResult> AddConnectionAsync(PluginRequest request, CancellationToken ct)
    {
        // The name, provider and accessToken are required. The email is optional and is kept only
        // for display in the connections list.
        var name = Require<string>(request, "name");
        var provider = Require<string>(request, "provider");
        var accessToken = Require<string>(request, "accessToken");
        var email = Get<string?>(request, "email");

        // With nothing stored yet, an empty set is created, so the first add starts the user's
        // connection set.
        var credentials = GetCredentials<MailConnectionCredentials>(request) ?? new MailConnectionCredentials();

        // Names are unique per user. Re-adding an existing name fails instead of overwriting its
        // token; to replace a token, remove the connection first.
        if (credentials.Connections.ContainsKey(name))
            throw new PluginException($"Connection '{name}' already exists.", "CONNECTION_EXISTS");

        // The provider string is stored as given. GetConfiguredClient later compares it
        // case-insensitively with "microsoft".
        credentials.Connections[name] = new MailConnection
        {
            Provider = provider,
            AccessToken = accessToken,
            Email = email,
        };
        // The whole connection set is written back, replacing the stored value. This throws if no
        // credential resolver was supplied.
        await Credentials().SetAsync(request.Context, Name, credentials, ct);

        // Only the name, provider and user are logged, never the token.
        _logger.LogInformation(
            "Added mail connection {Name} ({Provider}) for user {User}",
            name, provider, UserId(request));

        return Ok(new { added = true, name, provider });
    }

    /// <summary>
    /// Removes a mail connection for the current user.
    /// </summary>
    private async Task<PluginResult> RemoveConnectionAsync(PluginRequest request, CancellationToken ct)
    {
        var name = Require<string>(request, "name");

        var credentials = GetCredentials<MailConnectionCredentials>(request) ?? new MailConnectionCredentials();

        // Remove returns false for an unknown name, which is reported as CONNECTION_NOT_FOUND.
        // With nothing stored, the empty fallback makes every removal fail this way.
        if (!credentials.Connections.Remove(name))
            throw new PluginException($"Connection '{name}' not found.", "CONNECTION_NOT_FOUND");
        // The reduced set is written back. Removing the last connection leaves an empty set, after
        // which GetConfiguredClient falls back to a single MailCredentials entry.
        await Credentials().SetAsync(request.Context, Name, credentials, ct);

        _logger.LogInformation(
            "Removed mail connection {Name} for user {User}",
            name, UserId(request));

        return Ok(new { removed = true, name });
    }

    /// <summary>
    /// Lists all mail connections for the current user.
    /// Returns user-visible metadata only — access tokens are excluded.
    /// </summary>
    private Task<PluginResult> ConnectionsListAsync(PluginRequest request, CancellationToken ct)
    {
        var credentials = GetCredentials<MailConnectionCredentials>(request) ?? new MailConnectionCredentials();

        // The status uses the same "Configured" and "Invalid" strings that the stats bar in
        // GetPages counts by.
        var items = credentials.Connections.Select(kvp => new
        {
            name = kvp.Key,
            provider = kvp.Value.Provider,
            email = kvp.Value.Email,
            status = kvp.Value.IsValid() ? "Configured" : "Invalid",
        }).ToList();

        // The work is synchronous; the result is wrapped in a completed task to match the awaited
        // action switch.
        return Task.FromResult(Ok(items));
    }

    /// <summary>
    /// Returns connection statistics for the current user.
    /// </summary>
    private Task<PluginResult> ConnectionStatsAsync(PluginRequest request, CancellationToken ct)
    {
        var credentials = GetCredentials<MailConnectionCredentials>(request) ?? new MailConnectionCredentials();

        // Provider names match case-insensitively, and any other provider value counts only in the
        // total. For example, connections with providers "Microsoft", "google" and "imap" give
        // total 3, microsoftCount 1 and googleCount 1.
        var microsoftCount = credentials.Connections.Count(c =>
            c.Value.Provider.Equals("microsoft", StringComparison.OrdinalIgnoreCase));
        var googleCount = credentials.Connections.Count(c =>
            c.Value.Provider.Equals("google", StringComparison.OrdinalIgnoreCase));

        return Task.FromResult(Ok(new
        {
            totalConnections = credentials.Connections.Count,
            microsoftCount,
            googleCount,
        }));
    }

    // ── Helpers ────────────────────────────────────────────────

    /// <summary>
    /// Fetches messages from a Graph list endpoint (value array and nextLink).
    /// </summary>
    private async Task<PluginResult> FetchMessagesAsync(HttpClient client, string url, CancellationToken ct)
    {
        var resp = await client.GetAsync(url, ct);
        await EnsureSuccess(resp, ct);
        var json = SafeJson.Parse(await resp.Content.ReadAsStringAsync(ct));

        // Each message is reparsed from its raw text into its own JsonDocument. A response without
        // "value" gives an empty page.
        var list = json.RootElement.TryGetProperty("value", out var val)
            ? val.EnumerateArray().Select(m => SafeJson.Parse(m.GetRawText())).ToList()
            : [];

        // Graph sets @odata.nextLink only when more results exist. Otherwise nextLink stays null,
        // which marks the last page.
        var nextLink = json.RootElement.TryGetProperty("@odata.nextLink", out var nl)
            ? nl.GetString() : null;

        // The count and the page size passed to Collection both equal the number of items on this
        // page.
        return Collection(list, list.Count, 0, list.Count, nextLink);
    }

    /// <summary>
    /// Truncates message body if it exceeds MaxBodyLength.
    /// </summary>
    private JsonDocument TruncateBody(JsonDocument doc)
    {
        // A message without a "body" object is returned unchanged.
        if (!doc.RootElement.TryGetProperty("body", out var body)) return doc;
        string? content = null;
        if (body.TryGetProperty("content", out var c)) content = c.GetString();

        // For example, with MaxBodyLength 10 and a 17-character body, the first 10 characters are
        // kept and "...(truncated)" is appended. Bodies of at most 10 characters return the
        // original document.
        if (content is not null && content.Length > _options.MaxBodyLength)
        {
            var truncated = content[.._options.MaxBodyLength] + "...(truncated)";
            // JsonDocument is read-only, so the raw JSON text is edited and reparsed instead of
            // the element being changed in place.
            var json = doc.RootElement.GetRawText();
            // Replace body content in JSON
            var originalJson = System.Text.Json.JsonSerializer.Serialize(content);
            var truncatedJson = System.Text.Json.JsonSerializer.Serialize(truncated);
            var result = json.Replace(originalJson, truncatedJson);
            return SafeJson.Parse(result);
        }
        return doc;
    }

    /// <summary>
    /// Resolves the configured HTTP client for email API calls.
    /// Returns (client, isMicrosoft) tuple.
    /// MS: Graph Bearer token (user-specific). Gmail: Google API Bearer token.
    /// 
    /// Uses N:M connection mapping: user → one or more mailboxes/providers.
    /// </summary>
    private (HttpClient? Client, bool IsMicrosoft) GetConfiguredClient(PluginRequest request)
    {
        // This flag from the Provider option is used on the single-credential path, and it is
        // returned alongside a null client.
        var isMicrosoft = _options.Provider.Equals("microsoft", StringComparison.OrdinalIgnoreCase);

        // Check for multi-connection credentials first (N:M architecture)
        var connectionCredentials = GetCredentials<MailConnectionCredentials>(request);
        // The null-conditional makes this false both when nothing is stored and when the stored
        // set is empty; both cases fall through to MailCredentials.
        if (connectionCredentials?.Connections.Count > 0)
        {
            // Connection selection: explicitly specified, or first connection
            var connectionName = Get<string?>(request, "connection");
            MailConnection? connection;

            // A missing, empty or unknown "connection" name selects the first entry the dictionary
            // enumerates, instead of failing.
            if (!string.IsNullOrEmpty(connectionName) &&
                connectionCredentials.Connections.TryGetValue(connectionName, out connection))
            {
                // Use specified connection
            }
            else
            {
                // Default: first connection
                connection = connectionCredentials.Connections.Values.First();
            }

            // An invalid selected connection gives no client. The other stored connections are not
            // tried.
            if (!connection.IsValid())
            {
                _logger.LogWarning("Mail connection for user {UserId} has invalid credentials.",
                    UserId(request));
                return (null, isMicrosoft);
            }

            // The connection's own provider overrides the Provider option here, so one user can
            // hold both Graph and Gmail mailboxes.
            var isConnMicrosoft = connection.Provider
                .Equals("microsoft", StringComparison.OrdinalIgnoreCase);
            // The client name includes the user and the provider. The token and Timeout are set on
            // the created instance before it is returned.
            var httpClient = _httpClientFactory.CreateClient($"mail-{UserId(request)}-{connection.Provider}");
            httpClient.DefaultRequestHeaders.Authorization =
                new AuthenticationHeaderValue("Bearer", connection.AccessToken);
            httpClient.Timeout = _options.Timeout;
            return (httpClient, isConnMicrosoft);
        }

        // Fall back to single-credential architecture
        var credentials = GetCredentials<MailCredentials>(request);
        // Stored credentials that are missing or invalid both lead to a warning and a null client,
        // which OnExecuteAsync turns into CREDENTIALS_NOT_CONFIGURED.
        if (credentials is null || !credentials.IsValid())
        {
            _logger.LogWarning("No mail credentials for user {UserId}. Configure via plugin settings.",
                UserId(request));
            return (null, isMicrosoft);
        }

        // On this path the client name has no provider suffix, and the Provider option alone
        // chooses the API.
        var client = _httpClientFactory.CreateClient($"mail-{UserId(request)}");
        client.DefaultRequestHeaders.Authorization =
            new AuthenticationHeaderValue("Bearer", credentials.AccessToken);
        client.Timeout = _options.Timeout;
        return (client, isMicrosoft);
    }

    /// <summary>
    /// Checks HTTP response and throws on failure.
    /// </summary>
    internal static async Task EnsureSuccess(HttpResponseMessage r, CancellationToken ct)
    {
        // Success returns at once without reading the body, so callers can still read the content
        // afterwards.
        if (r.IsSuccessStatusCode) return;

        // For example, a 404 whose body is {"error":{"message":"Not found"}} becomes "Mail API
        // 404: Not found". Graph and Gmail both report errors as an "error" object with a
        // "message".
        var msg = $"Mail API {(int)r.StatusCode}";
        try
        {
            var body = await r.Content.ReadAsStringAsync(ct);
            using var doc = JsonDocument.Parse(body);
            if (doc.RootElement.TryGetProperty("error", out var err))
            {
                // Besides the object form, an "error" value that is a bare string is appended
                // directly.
                if (err.ValueKind == JsonValueKind.Object && err.TryGetProperty("message", out var m))
                    msg += $": {m.GetString()}";
                else if (err.ValueKind == JsonValueKind.String)
                    msg += $": {err.GetString()}";
            }
        }
        catch { }
        // A non-JSON or unreadable body is ignored by the empty catch, so the status code alone is
        // reported.
        throw new PluginException(msg, "MAIL_API_ERROR");
    }

    /// <summary>
    /// Describes the plugin's mail account page for the host to render:
    /// sign-in provider registrations, connected mailboxes, the dialogs to
    /// configure a provider or add a shared mailbox, and the OAuth consent
    /// flow with the scopes each provider needs.
    /// </summary>
    public IReadOnlyList<PluginPageDefinition> GetPages()
    {
        return
        [
            new PluginPageDefinition
            {
                // The page key identifies this definition among the pages the host collects.
                Key = "mail-accounts",
                Title = "Mail Accounts",
                Icon = "Email",
                Components =
                [
                    // — Connection Management: OAuth provider registrations —
                    new PanelComponent
                    {
                        Key = "mail-providers",
                        Title = "Sign-in providers",
                        Children =
                        [
                            new GridComponent
                            {
                                // This grid's rows are filled from the "providers_list" data
                                // source.
                                DataSource = "providers_list",
                                Columns =
                                [
                                    new() { Field = "provider",   Title = "Provider" },
                                    new() { Field = "clientId",   Title = "Client ID" },
                                    new() { Field = "tenant",     Title = "Directory" },
                                    new() { Field = "clientType", Title = "Client type" },
                                ],
                                Actions =
                                [
                                    new ActionDefinition
                                    {
                                        Label = "Add or edit registration",
                                        Icon = "settings",
                                        Dialog = "mail-configure-provider",
                                    },
                                ],
                                Children =
                                [
                                    new DetailComponent
                                    {
                                        // DataSourceParam names the row field whose value selects
                                        // the record the detail shows, here the provider.
                                        Key = "provider-detail",
                                        DataSourceParam = "provider",
                                        Sections =
                                        [
                                            new DetailSection
                                            {
                                                Title = "Registration",
                                                Display = "key-value",
                                                Fields =
                                                [
                                                    "provider",
                                                    "clientId",
                                                    "tenant",
                                                    "clientType",
                                                    "redirectUri",
                                                ],
                                            },
                                        ],
                                        Actions =
                                        [
                                            new ActionDefinition
                                            {
                                                // Removal sends the row's provider value under the
                                                // "provider" key to the "remove_provider" operation.
                                                Label = "Remove registration",
                                                Icon = "delete",
                                                Operation = "remove_provider",
                                                Param = "provider",
                                                ParamKey = "provider",
                                                Color = "error",
                                            },
                                        ],
                                    },
                                ],
                            },
                        ],
                    },

                    new StatsBarComponent
                    {
                        DataSource = "connections_list",
                        Fields =
                        [
                            new() { Field = "status", Value = "Configured", Color = "success", Label = "Configured" },
                            new() { Field = "status", Value = "Invalid", Color = "error", Label = "Needs attention" },
                        ],
                    },

                    // — Connected mailboxes: grant, list, detail, revoke —
                    new GridComponent
                    {
                        DataSource = "connections_list",
                        Columns =
                        [
                            new() { Field = "status", Display = "status-dot" },
                            new() { Field = "email", Title = "Mailbox" },
                            new() { Field = "kind", Title = "Kind" },
                            new() { Field = "provider", Title = "Provider" },
                            new() { Field = "connectedAt", Title = "Connected", Display = "relative-time" },
                        ],
                        Actions =
                        [
                            new ActionDefinition
                            {
                                // This action and the one in the providers grid open the same
                                // dialog, by its Key "mail-configure-provider".
                                Label = "Configure sign-in provider",
                                Icon = "settings",
                                Dialog = "mail-configure-provider",
                            },
                            new ActionDefinition
                            {
                                Label = "Add shared mailbox",
                                Icon = "add",
                                Dialog = "mail-add-shared-mailbox",
                            },
                        ],
                        Children =
                        [
                            new DetailComponent
                            {
                                // The key "name" matches the name field emitted by
                                // ConnectionsListAsync, so a selected row identifies one stored
                                // connection.
                                Key = "account-detail",
                                DataSourceParam = "name",
                                Sections =
                                [
                                    new DetailSection
                                    {
                                        Title = "Account Info",
                                        Display = "key-value",
                                        Fields =
                                        [
                                            "email", "kind", "readThrough",
                                            "provider", "status", "connectedAt",
                                        ],
                                    },
                                    new DetailSection
                                    {
                                        Title = "Granted access",
                                        Display = "key-value",
                                        Fields = ["grantedScopes"],
                                    },
                                ],
                                Actions =
                                [
                                    new ActionDefinition
                                    {
                                        // This action sends the row's name as "name" to
                                        // remove_connection, which RemoveConnectionAsync reads
                                        // with Require.
                                        Label = "Remove",
                                        Icon = "delete",
                                        Operation = "remove_connection",
                                        Param = "name",
                                        ParamKey = "name",
                                        Color = "error",
                                    },
                                ],
                            },
                        ],
                    },

                    new DialogComponent
                    {
                        Key = "mail-configure-provider",
                        Title = "Configure sign-in provider",
                        Steps =
                        [
                            new DialogStep
                            {
                                // The permissions listed in this message are the same scopes the
                                // OAuth connect component requests for "microsoft".
                                Message = "Register this redirect URI with the provider: " +
                                    "<base-url>/api/plugins/oauth/callback — the exact value " +
                                    "is returned when you save. Microsoft also needs the " +
                                    "delegated Graph permissions Mail.Read, Mail.Send, " +
                                    "Mail.ReadWrite, offline_access and User.Read.",
                                Operation = "configure_provider",
                                SubmitLabel = "Save registration",
                                Fields =
                                [
                                    new FormField
                                    {
                                        // The two choices match the provider strings the plugin
                                        // compares, "microsoft" and "google".
                                        Key = "provider",
                                        Label = "Provider",
                                        Type = "select",
                                        Required = true,
                                        Options = ["microsoft", "google"],
                                    },
                                    new FormField
                                    {
                                        Key = "clientId",
                                        Label = "Application (client) ID",
                                        Required = true,
                                    },
                                    new FormField
                                    {
                                        Key = "clientSecret",
                                        Label = "Client secret",
                                        Type = "password",
                                    },
                                    new FormField
                                    {
                                        Key = "tenant",
                                        Label = "Directory (tenant) — Microsoft only, blank for any account",
                                    },
                                ],
                            },
                        ],
                    },

                    new DialogComponent
                    {
                        Key = "mail-add-shared-mailbox",
                        Title = "Add a shared mailbox",
                        Steps =
                        [
                            new DialogStep
                            {
                                // The message tells the user to connect a member's account before
                                // naming a shared mailbox, because the mailbox is read through
                                // that account's delegated access.
                                Message = "A shared mailbox has no sign-in of its own — it is read " +
                                    "with the delegated access of a member. Connect that member's " +
                                    "account first, then name the mailbox here. The address is " +
                                    "checked against Microsoft 365 before it is saved.",
                                Operation = "add_shared_mailbox",
                                SubmitLabel = "Add mailbox",
                                Fields =
                                [
                                    new FormField
                                    {
                                        // The address is the only required field; the account may
                                        // be left blank when the user has a single account.
                                        Key = "address",
                                        Label = "Shared mailbox address (e.g. support@contoso.com)",
                                        Type = "text",
                                        Required = true,
                                    },
                                    new FormField
                                    {
                                        Key = "account",
                                        Label = "Read through (leave blank for the only account)",
                                        Type = "text",
                                    },
                                ],
                            },
                        ],
                    },

                    new OAuthConnectComponent
                    {
                        PluginName = "mail",
                        Providers = ["microsoft", "google"],
                        ProviderScopes = new Dictionary<string, List<string>>
                        {
                            ["microsoft"] =
                            [
                                "Mail.Read",
                                "Mail.Send",
                                "Mail.ReadWrite",
                                "offline_access",
                                "User.Read",
                            ],
                            ["google"] =
                            [
                                "https://www.googleapis.com/auth/gmail.readonly",
                                "https://www.googleapis.com/auth/gmail.send",
                                "https://www.googleapis.com/auth/gmail.compose",
                                "openid",
                                "email",
                            ],
                        },
                    },
                ],
            },
        ];
    }
}
