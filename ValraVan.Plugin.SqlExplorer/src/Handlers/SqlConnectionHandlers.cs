/*
 * Command handlers that manage SQL explorer connections. Each reads the caller's user id from the
 * command's context and writes its outcome back onto the command, either as Success or as a JSON
 * Response. Open connections live in ConnectionManager, keyed by user and upper-cased name.
 * Definitions live in the shared SqlExplorerOptions.Connections list, which is locked on every
 * read or write. The user's stored connection strings come from the credential resolver under the
 * "sql-explorer" key. The update handler ties the three together: it rewrites the stored
 * credential, patches the user's own definitions, and closes the open connection.
 */
using System.Text.Json;
using Dispatch;
using Microsoft.Extensions.Options;
using ValraVan.Bridge;
using ValraVan.Bridge.Sql;
using ValraVan.Plugin.Abstractions;
using ValraVan.Plugin.SDK;
using ValraVan.Plugin.SqlEdge;
using ValraVan.SharedKernel;

namespace ValraVan.Plugin.SqlExplorer.Handlers
{
    using Commands;

    /// <summary>Closes the user's open connection; Success is false when none was open.</summary>
    public sealed class SqlDisconnectHandler : ISendHandler<SqlDisconnectCommand>
    {
        private readonly ConnectionManager _connectionManager;

        public SqlDisconnectHandler(ConnectionManager connectionManager) => _connectionManager = connectionManager;

        public async Task HandleAsync(SqlDisconnectCommand message, CancellationToken ct)
            => message.Success = await _connectionManager.DisconnectAsync(message.Context.UserId, message.Connection);
    }

    /// <summary>
    /// Lists the connections the user can use, configured ones first, then the user's own, one per
    /// name ignoring case, as one array (the rows a page's grid lists):
    /// <c>[{name, provider, reachability, bridgeId, status}]</c>, status "Connected" or "Disconnected".
    /// </summary>
    public sealed class SqlConnectionsListHandler : ISendHandler<SqlConnectionsListCommand>
    {
        private readonly ConnectionManager _connectionManager;
        private readonly SqlExplorerOptions _options;
        private readonly IUserCredentialResolver? _credentialResolver;

        public SqlConnectionsListHandler(ConnectionManager connectionManager, IOptions<SqlExplorerOptions> options,
            IUserCredentialResolver? credentialResolver = null)
        {
            _connectionManager = connectionManager;
            _options = options.Value;
            _credentialResolver = credentialResolver;
        }

        public async Task HandleAsync(SqlConnectionsListCommand message, CancellationToken ct)
        {
            // The resolver is optional, and without it only defined names are listed, each with
            // reachability "server".
            var creds = _credentialResolver is null ? null
                : await _credentialResolver.GetAsync<SqlConnectionCredentials>(message.Context, "sql-explorer", ct);
            // Open connections keep the definition's casing, so the set ignores case to match
            // names from either source.
            var open = _connectionManager.ListForUser(message.Context.UserId)
                .Select(c => c.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);

            ConnectionDefinition[] defined;
            // The same list is locked by ConnectionManager and the update handler, which read and
            // change it at run time.
            lock (_options.Connections)
                defined = _options.Connections
                    .Where(c => c.IsVisibleTo(message.Context.UserId)).ToArray();
            // Distinct keeps the first occurrence, and defined names come first, so their casing
            // wins: with a definition "Sales" and a credential "sales" the row reads "Sales".
            var names = defined.Select(c => c.Name)
                .Concat(creds?.Connections.Keys ?? Enumerable.Empty<string>())
                .Distinct(StringComparer.OrdinalIgnoreCase);
            var items = names.Select(name =>
            {
                // A credential is used only when ResolveKey maps the listed name to one of the
                // stored keys.
                var cred = creds?.ResolveKey(name) is { } key ? creds.Connections[key] : null;
                // A definition's provider wins; a definition with a null provider, or no
                // definition at all, falls back to the credential's provider.
                var provider = defined.FirstOrDefault(c =>
                    string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase))?.Provider ?? cred?.Provider;
                // Reachability defaults to "server" when there is no credential or it has none,
                // and status tests the case-insensitive open set.
                return new
                {
                    name,
                    provider,
                    reachability = cred?.Reachability ?? "server",
                    bridgeId = cred?.BridgeId,
                    status = open.Contains(name) ? "Connected" : "Disconnected",
                };
            }).ToList();

            message.Response = JsonSerializer.SerializeToDocument(items, SafeJson.CamelCase);
        }
    }

    /// <summary>
    /// Usage counters of the user's open connections:
    /// <c>{"items":[{name, provider, connectedAt, lastUsedAt, uses, queryTimeoutSeconds, maxRows}]}</c>.
    /// </summary>
    public sealed class SqlConnectionStatsHandler : ISendHandler<SqlConnectionStatsCommand>
    {
        private readonly ConnectionManager _connectionManager;

        public SqlConnectionStatsHandler(ConnectionManager connectionManager) => _connectionManager = connectionManager;

        public Task HandleAsync(SqlConnectionStatsCommand message, CancellationToken ct)
        {
            // ListForUser calls no MarkUsed, so reading the stats does not count as a use; the
            // list comes sorted by name.
            var items = _connectionManager.ListForUser(message.Context.UserId).Select(c => new
            {
                name = c.Name,
                provider = c.Dialect.ProviderName,
                connectedAt = c.ConnectedAt,
                lastUsedAt = c.LastUsedAt,
                uses = c.Uses,
                queryTimeoutSeconds = c.QueryTimeoutSeconds,
                maxRows = c.MaxRows,
            }).ToList();
            message.Response = JsonSerializer.SerializeToDocument(new { items }, SafeJson.CamelCase);
            // Everything here is synchronous, so a completed task is returned.
            return Task.CompletedTask;
        }
    }

    /// <summary>
    /// Binds a stored connection to another bridge (which makes it an edge connection), or unbinds
    /// it when no bridge is given.
    /// </summary>
    public sealed class SqlRebindConnectionHandler : ISendHandler<SqlRebindConnectionCommand>
    {
        private readonly IUserCredentialResolver _credentialResolver;

        public SqlRebindConnectionHandler(IUserCredentialResolver credentialResolver) => _credentialResolver = credentialResolver;

        public async Task HandleAsync(SqlRebindConnectionCommand message, CancellationToken ct)
        {
            var current = await _credentialResolver.GetAsync<SqlConnectionCredentials>(message.Context, "sql-explorer", ct);
            // A missing credential set and an unknown name both end in CONNECTION_NOT_FOUND.
            var key = current?.ResolveKey(message.Connection)
                      ?? throw new PluginException($"Connection '{message.Connection}' not found.", "CONNECTION_NOT_FOUND");

            // A non-null key means current was non-null, which is why the null-forgiving operator
            // holds here.
            var entry = current!.Connections[key];
            // A null BridgeId clears the bridge, but Reachability is changed only when a bridge is
            // given, so it otherwise keeps its earlier value.
            entry.BridgeId = message.BridgeId;
            if (message.BridgeId is not null)
                entry.Reachability = "edge";
            // The whole credential set is written back, since the entry was changed in memory; no
            // open connection is closed here.
            await _credentialResolver.SetAsync(message.Context, "sql-explorer", current, ct);
            message.Success = true;
        }
    }

    /// <summary>
    /// Re-targets a stored connection to a new connection string (and provider / loopback flag when
    /// given). A server connection's new host passes the SSRF guard first, and its open connection
    /// is closed so the next connect uses the new string.
    /// </summary>
    public sealed class SqlUpdateConnectionHandler : ISendHandler<SqlUpdateConnectionCommand>
    {
        private readonly BridgeSsrfGuard _serverSsrfGuard;
        private readonly ConnectionManager _connectionManager;
        private readonly SqlExplorerOptions _options;
        private readonly IUserCredentialResolver _credentialResolver;

        public SqlUpdateConnectionHandler(ConnectionManager connectionManager, IOptions<SqlExplorerOptions> options,
            IUserCredentialResolver credentialResolver)
        {
            _connectionManager = connectionManager;
            _options = options.Value;
            // The guard is built once per handler instance from the options' Ssrf section.
            _serverSsrfGuard = new BridgeSsrfGuard(_options.Ssrf);
            _credentialResolver = credentialResolver;
        }

        public async Task HandleAsync(SqlUpdateConnectionCommand message, CancellationToken ct)
        {
            var current = await _credentialResolver.GetAsync<SqlConnectionCredentials>(message.Context, "sql-explorer", ct);
            var key = current?.ResolveKey(message.Connection)
                      ?? throw new PluginException($"Connection '{message.Connection}' not found.", "CONNECTION_NOT_FOUND");
            var entry = current!.Connections[key];

            // Every entry not marked "edge", including one with a null reachability, has its new
            // host checked before anything changes.
            if (!string.Equals(entry.Reachability, "edge", StringComparison.OrdinalIgnoreCase))
            {
                var verdict = await _serverSsrfGuard.ValidateHostAsync(SqlConnectionHost.Extract(message.ConnectionString) ?? "", ct);
                if (!verdict.Allowed)
                    throw new PluginException($"Connection host not permitted: {verdict.Reason}.", "SSRF_BLOCKED");
            }

            entry.ConnectionString = message.ConnectionString;
            if (!string.IsNullOrWhiteSpace(message.Provider))
            {
                entry.Provider = message.Provider;
                // Definitions matching the name and owned by this user get the new provider too;
                // plugin-configured ones, whose Owner is null, are left alone.
                lock (_options.Connections)
                    foreach (var definition in _options.Connections.Where(c =>
                                 string.Equals(c.Name, message.Connection, StringComparison.OrdinalIgnoreCase)
                                 && c.Owner == message.Context.UserId))
                        definition.Provider = message.Provider;
            }
            // The loopback flag changes only when the command gives one.
            if (message.AllowLoopback is { } allowLoopback)
                entry.AllowLoopback = allowLoopback;

            // Closing the open connection makes the next connect open a fresh one instead of
            // reusing one built from the old string.
            await _connectionManager.DisconnectAsync(message.Context.UserId, message.Connection);
            await _credentialResolver.SetAsync(message.Context, "sql-explorer", current, ct);
            message.Success = true;
        }
    }
}
