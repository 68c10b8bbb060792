using System.Text.Json;
using Dispatch;
using ValraVan.Bridge;
using ValraVan.Bridge.Sql;
using ValraVan.Plugin.Abstractions;
using ValraVan.Plugin.SqlEdge;
using ValraVan.Plugin.SqlExplorer.Dialects;
using ValraVan.Plugin.SDK;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace ValraVan.Plugin.SqlExplorer.Handlers
{
    using Commands;

    /// <summary>
    /// Handler para o comando SqlConnectCommand: conecta um usuário a um banco de dados SQL.
    /// 
    /// Responsabilidade:
    /// - Resolver as credenciais do usuário para a conexão solicitada.
    /// - Identificar o provider da conexão, usando configuração do plugin ou credencial do usuário.
    /// - Definir a connection string que será usada para conectar ao banco.
    /// - Validar o host da connection string contra SSRF.
    /// - Criar o dialeto SQL apropriado para o provider informado.
    /// - Abrir a conexão no ConnectionManager.
    /// - Retornar ao cliente um resumo da conexão criada.
    ///
    /// Fluxo:
    /// 1. Recebe a mensagem do comando.
    /// 2. Busca as credenciais atuais do usuário.
    /// 3. Procura uma conexão configurada no plugin com o mesmo nome da conexão solicitada.
    /// 4. Se não encontrar a conexão no plugin, tenta usar o provider cadastrado nas credenciais do usuário.
    /// 5. Se nenhum provider for encontrado, retorna erro informando as conexões disponíveis.
    /// 6. Usa a connection string enviada no comando, caso exista.
    /// 7. Se a connection string não veio no comando, usa a connection string salva nas credenciais do usuário.
    /// 8. Se não houver connection string disponível, retorna erro.
    /// 9. Se a conexão era apenas do usuário, adiciona a configuração na lista interna do plugin.
    /// 10. Extrai o host da connection string e recusa hosts não permitidos.
    /// 11. Converte o provider em um dialeto SQL através do DialectFactory.
    /// 12. Chama o ConnectionManager para estabelecer a conexão física com o banco.
    /// 13. Registra log informando que o usuário conectou.
    /// 14. Retorna um resumo com nome da conexão, provider, timeout e limite máximo de linhas.
    ///
    /// Observações:
    /// - O nome da conexão é usado como chave para localizar conexões, credenciais e conexões ativas.
    /// - O provider define qual dialeto de banco será usado.
    /// - A connection string pode vir do comando ou da credencial do usuário.
    /// - As conexões ativas são isoladas por usuário, evitando misturar conexões de pessoas diferentes.
    /// </summary>
    public sealed class SqlConnectHandler : ISendHandler<SqlConnectCommand>
    {
        /// <summary>
        /// The guard on the connection host, built from the operator's SSRF settings
        /// (<see cref="SqlExplorerOptions.Ssrf"/>).
        /// </summary>
        private readonly BridgeSsrfGuard _serverSsrfGuard;
        private readonly ConnectionManager _connectionManager;
        private readonly SqlExplorerOptions _options;
        private readonly IUserCredentialResolver _credentialResolver;
        private readonly ILogger<SqlConnectHandler> _logger;

        public SqlConnectHandler(
            ConnectionManager connectionManager,
            IOptions<SqlExplorerOptions> options,
            IUserCredentialResolver credentialResolver,
            ILogger<SqlConnectHandler> logger)
        {
            _connectionManager = connectionManager;
            _options = options.Value;
            _serverSsrfGuard = new BridgeSsrfGuard(_options.Ssrf);
            _credentialResolver = credentialResolver;
            _logger = logger;
        }

        public async Task HandleAsync(SqlConnectCommand message, CancellationToken ct)
        {
            var userCredentials = await _credentialResolver.GetAsync<SqlConnectionCredentials>(
                message.Context, "sql-explorer", ct);
            // Connection names in the credential blob are looked up with the dictionary's own key
            // comparison here, unlike the case-insensitive match against configured connections.
            var userCredential = userCredentials?.Connections.GetValueOrDefault(message.Connection);

            // Provider: configured in plugin or provided by user credentials
            ConnectionDefinition? existingDefinition;
            lock (_options.Connections)
                existingDefinition = _options.Connections.FirstOrDefault(c =>
                    string.Equals(c.Name, message.Connection, StringComparison.OrdinalIgnoreCase)
                    && c.IsVisibleTo(message.Context.UserId));

            // A provider configured in the plugin always wins over the one stored with the user's
            // credential; a blank user provider counts as missing.
            var provider = existingDefinition?.Provider ?? (string.IsNullOrWhiteSpace(userCredential?.Provider) ? null : userCredential.Provider);

            if (provider is null)
            {
                // The error lists every name the user could connect to, configured or personal,
                // with case-insensitive duplicates removed.
                string[] configuredNames;
                lock (_options.Connections)
                    configuredNames = _options.Connections
                        .Where(c => c.IsVisibleTo(message.Context.UserId)).Select(c => c.Name).ToArray();
                var available = configuredNames
                    .Concat(userCredentials?.Connections.Keys ?? Enumerable.Empty<string>())
                    .Distinct(StringComparer.OrdinalIgnoreCase);
                throw new PluginException(
                    $"Connection '{message.Connection}' not defined. Available: {string.Join(", ", available)}",
                    "CONNECTION_NOT_FOUND");
            }


            // Connection string: comando → credenciais → erro
            var connectionString = message.ConnectionString;
            // A connection string sent in the command overrides the stored one for this connect
            // only; it is not saved.
            if (string.IsNullOrWhiteSpace(connectionString))
                connectionString = userCredential?.ConnectionString
                    ?? throw new PluginException(
                        $"No credentials for connection '{message.Connection}'.",
                        "CREDENTIALS_NOT_CONFIGURED");

            // Register user-only connection in options so ConnectionManager can find it
            if (existingDefinition is null)
            {
                // The definition is added to the options under the user's id before the host check, so
                // it stays registered even if the host is refused or the connection fails.
                lock (_options.Connections)
                {
                    if (!_options.Connections.Any(c =>
                            string.Equals(c.Name, message.Connection, StringComparison.OrdinalIgnoreCase)
                            && c.IsVisibleTo(message.Context.UserId)))
                        _options.Connections.Add(new ConnectionDefinition { Name = message.Connection, Provider = provider, Owner = message.Context.UserId });
                }
            }

            // SSRF guard on the connection host
            var host = SqlConnectionHost.Extract(connectionString);
            // The host is checked on every connect, not only when the connection is added, because
            // the command may carry a new connection string.
            var verdict = await _serverSsrfGuard.ValidateHostAsync(host, ct);
            if (!verdict.Allowed)
                throw new PluginException(
                    $"Connection host not permitted: {verdict.Reason}.",
                    "SSRF_BLOCKED");

            // The dialect comes only from the provider name; an unsupported provider fails here
            // before any connection is opened.
            var dialect = DialectFactory.Create(provider);
            var timeout = _options.DefaultQueryTimeoutSeconds;
            var maxRows = _options.DefaultRowLimit;

            // Active connections are keyed by user id and connection name, so two users can hold
            // the same name separately.
            await _connectionManager.ConnectAsync(
                message.Context.UserId, message.Connection, dialect, connectionString, timeout, maxRows, ct);

            _logger.LogInformation("Connected to {Connection} ({Provider}) for user {User}",
                message.Connection, provider, message.Context.UserId);

            message.Response = new SqlConnectResponse
            {
                Connection = message.Connection,
                Provider = provider,
                QueryTimeout = timeout,
                MaxRows = maxRows
            };
        }
    }

    /// <summary>
    /// Adiciona ou atualiza uma conexão SQL para o usuário.
    /// </summary>
    public sealed class SqlAddConnectionHandler : ISendHandler<SqlAddConnectionCommand>
    {
        private readonly BridgeSsrfGuard _serverSsrfGuard;
        private readonly ConnectionManager _connectionManager;
        private readonly SqlExplorerOptions _options;
        private readonly IUserCredentialResolver _credentialResolver;
        private readonly ILogger<SqlAddConnectionHandler> _logger;

        public SqlAddConnectionHandler(
            ConnectionManager connectionManager,
            IOptions<SqlExplorerOptions> options,
            IUserCredentialResolver credentialResolver,
            ILogger<SqlAddConnectionHandler> logger)
        {
            _connectionManager = connectionManager;
            _options = options.Value;
            _serverSsrfGuard = new BridgeSsrfGuard(_options.Ssrf);
            _credentialResolver = credentialResolver;
            _logger = logger;
        }

        public async Task HandleAsync(SqlAddConnectionCommand message, CancellationToken ct)
        {
            var current = await _credentialResolver.GetAsync<SqlConnectionCredentials>(
                message.Context, "sql-explorer", ct);

            // The only way to change a connection's type or connection string
            // is to remove it first. A repeated add must not silently diverge
            // the provider/connectionString for an existing name.
            bool nameTaken;
            lock (_options.Connections)
                nameTaken = current?.ResolveKey(message.Connection) != null
                         || _options.Connections.Any(c =>
                                string.Equals(c.Name, message.Connection, StringComparison.OrdinalIgnoreCase)
                                && c.IsVisibleTo(message.Context.UserId));
            // The name is taken if it exists in the user's credentials under any casing, among the
            // user's own definitions or in the plugin configuration, which also blocks adding a name
            // already configured for everyone. Another user's connection of that name does not.
            if (nameTaken)
            {
                throw new PluginException(
                    $"Connection '{message.Connection}' already exists. Use rebind_connection to change its bridge, or remove it first to change the connection string.",
                    "CONNECTION_EXISTS");
            }

            // Edge connection: the connection string is delivered to the bridge
            // per-op; the credentials entry records the edge reachability and
            // the chosen bridge.
            if (message.IsEdge)
            {
                // An edge connection is only recorded, not opened or host-checked here; the
                // connection string is still required because it is kept with the credential.
                if (string.IsNullOrWhiteSpace(message.ConnectionString))
                {
                    throw new PluginException(
                        "An edge connection needs a connectionString (GF holds it in Vault and delivers it to the bridge per-op).",
                        "MISSING_CONNECTION_STRING");
                }

                // Edge connections are registered in the options under the user's id with the
                // requested provider before the credential is saved.
                lock (_options.Connections)
                    _options.Connections.Add(new ConnectionDefinition { Name = message.Connection, Provider = message.Provider, Owner = message.Context.UserId });
                var credEdge = current ?? new SqlConnectionCredentials();
                credEdge.Connections[message.Connection] = new SingleConnectionCredential
                {
                    ConnectionString = message.ConnectionString,
                    Provider = message.Provider,
                    Reachability = "edge",
                    BridgeId = message.BridgeId,
                    AllowLoopback = message.AllowLoopback,
                };
                await _credentialResolver.SetAsync(message.Context, "sql-explorer", credEdge, ct);

                _logger.LogInformation("Added EDGE connection {Connection} (GF-custody, bridge={Bridge}) for user {User}",
                    message.Connection, message.BridgeId ?? "(unspecified)", message.Context.UserId);
                message.Success = true;
                return;
            }

            // A server connection must carry its own connection string; there is no stored
            // credential to fall back to on first add.
            if (string.IsNullOrWhiteSpace(message.ConnectionString))
            {
                throw new PluginException(
                    "connectionString is required for a server connection (or set reachability=edge for a bridge edge).",
                    "MISSING_CONNECTION_STRING");
            }

            // SSRF guard on the connection host
            var host = SqlConnectionHost.Extract(message.ConnectionString);
            // The host is checked before the definition is registered, so a refused host leaves no
            // trace in options or credentials.
            var verdict = await _serverSsrfGuard.ValidateHostAsync(host, ct);
            if (!verdict.Allowed)
                throw new PluginException(
                    $"Connection host not permitted: {verdict.Reason}.",
                    "SSRF_BLOCKED");

            // The definition must exist in options before ConnectAsync, since the connection
            // manager looks connections up by name there.
            lock (_options.Connections)
                _options.Connections.Add(new ConnectionDefinition
                {
                    Name = message.Connection,
                    Provider = message.Provider,
                    Owner = message.Context.UserId
                });

            var dialect = DialectFactory.Create(message.Provider);

            // A failed connect removes the definition just added so the name can be retried, and
            // wraps the driver's message as CONNECTION_FAILED.
            try
            {
                await _connectionManager.ConnectAsync(
                    message.Context.UserId, message.Connection, dialect,
                    message.ConnectionString,
                    _options.DefaultQueryTimeoutSeconds, _options.DefaultRowLimit, ct);
            }
            catch (Exception ex)
            {
                lock (_options.Connections)
                    _options.Connections.RemoveAll(c =>
                        string.Equals(c.Name, message.Connection, StringComparison.OrdinalIgnoreCase)
                        && c.Owner == message.Context.UserId);
                throw new PluginException(
                    $"Connection failed: {ex.Message}", "CONNECTION_FAILED");
            }

            // Credentials are saved only after a successful connect, so a server connection that
            // never opened is never stored.
            var cred = current ?? new SqlConnectionCredentials();
            cred.Connections[message.Connection] = new SingleConnectionCredential
            {
                ConnectionString = message.ConnectionString,
                Provider = message.Provider,
                Reachability = "server"
            };
            await _credentialResolver.SetAsync(message.Context, "sql-explorer", cred, ct);

            _logger.LogInformation("Added connection {Connection} ({Provider}) for user {User}",
                message.Connection, message.Provider, message.Context.UserId);
            message.Success = true;
        }
    }

    /// <summary>
    /// Remove uma conexão SQL do usuário.
    /// </summary>
    public sealed class SqlRemoveConnectionHandler : ISendHandler<SqlRemoveConnectionCommand>
    {
        private readonly ConnectionManager _connectionManager;
        private readonly SqlExplorerOptions _options;
        private readonly IUserCredentialResolver _credentialResolver;

        public SqlRemoveConnectionHandler(
            ConnectionManager connectionManager,
            IOptions<SqlExplorerOptions> options,
            IUserCredentialResolver credentialResolver)
        {
            _connectionManager = connectionManager;
            _options = options.Value;
            _credentialResolver = credentialResolver;
        }

        public async Task HandleAsync(SqlRemoveConnectionCommand message, CancellationToken ct)
        {
            // The live connection is closed first, whether or not the name turns out to exist.
            await _connectionManager.DisconnectAsync(message.Context.UserId, message.Connection);

            // Removal from options is case-insensitive and drops only the user's own definition; a
            // plugin-configured one or another user's of the same name stays.
            bool removedFromMemory;
            lock (_options.Connections)
                removedFromMemory = _options.Connections.RemoveAll(c =>
                    string.Equals(c.Name, message.Connection, StringComparison.OrdinalIgnoreCase)
                    && c.Owner == message.Context.UserId) > 0;

            var current = await _credentialResolver.GetAsync<SqlConnectionCredentials>(
                message.Context, "sql-explorer", ct);

            // Connection names are case-insensitive everywhere else; a blob
            // key legitimately stored with different casing must still match,
            // so resolve the actual Dictionary key before removing.
            var actualKey = current?.ResolveKey(message.Connection);
            var removedFromBlob = actualKey is not null && current!.Connections.Remove(actualKey);

            // The credential blob is rewritten only when an entry was actually removed.
            if (removedFromBlob)
                await _credentialResolver.SetAsync(message.Context, "sql-explorer", current, ct);

            // Not found only if the user had it nowhere — i.e. a typo, or a name only the plugin
            // configures.
            if (!removedFromMemory && !removedFromBlob)
                throw new PluginException(
                    $"Connection '{message.Connection}' not found.", "CONNECTION_NOT_FOUND");        

            message.Success = true;
        }
    }
}
