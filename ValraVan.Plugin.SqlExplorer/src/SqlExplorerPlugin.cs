/*
 * Entry point of the SQL explorer. A request's action name is resolved, then turned with its
 * parameters into a typed command by a shared SqlCommandResolver. The command goes to a handler
 * built fresh for it, and whatever the handler sets on the command (Response, SavedId or Success)
 * becomes the PluginResult. The ConnectionManager, options, credential resolver and knowledge
 * store held here are passed into the handlers. The class also declares the connections page the
 * UI renders, and provides AddParam and ReadResultsAsync, which the read handlers use to bind
 * parameters and turn result rows into JSON.
 */
using System.Data.Common;
using System.Globalization;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using ValraVan.Plugin.Abstractions;
using ValraVan.Plugin.Abstractions.Dispatch;
using ValraVan.Plugin.Abstractions.UI;
using ValraVan.Plugin.SDK;
using ValraVan.Plugin.SqlExplorer.Commands;
using ValraVan.Plugin.SqlExplorer.Handlers;

namespace ValraVan.Plugin.SqlExplorer;

/// <summary>
/// The SQL explorer plugin: read-only queries, catalog introspection, connection management and
/// saved queries (the "bag") over user databases. A request is parsed by
/// <see cref="SqlCommandResolver"/> into a typed command and run by that command's handler; the
/// command's outcome becomes the result. Also holds the ADO.NET helpers the handlers share, and
/// describes the user's connections page.
/// </summary>
public sealed class SqlExplorerPlugin : PluginBase, IPluginPageProvider
{
    /// <summary>
    /// One resolver instance serves every plugin instance and every request.
    /// </summary>
    private static readonly SqlCommandResolver s_resolver = new();
    /// <summary>
    /// Used as the parameters when a request has no Parameters or its root is not an object, so the
    /// resolver always reads from an object.
    /// </summary>
    private static readonly JsonElement s_emptyObject = JsonDocument.Parse("{}").RootElement;

    private readonly ConnectionManager _connections;
    private readonly IOptions<SqlExplorerOptions> _options;
    /// <summary>
    /// Optional. Handlers that must have credentials get it through Credentials(), which throws
    /// when it is absent; the connections list receives it even when null.
    /// </summary>
    private readonly IUserCredentialResolver? _credentials;
    private readonly ILoggerFactory _loggers;

    public SqlExplorerPlugin(
        ConnectionManager connections,
        IOptions<SqlExplorerOptions> options,
        IUserCredentialResolver? credentials = null,
        IPluginKnowledgeStore? knowledgeStore = null,
        ILoggerFactory? loggers = null)
        : base(SqlOperations.PluginName, "Read-only SQL queries and catalog browsing over user databases", "1.0.0",
            knowledgeStore, loggers?.CreateLogger<SqlExplorerPlugin>())
    {
        _connections = connections;
        _options = options;
        _credentials = credentials;
        // Without a factory, loggers come from one that discards output, so handler loggers can
        // always be created.
        _loggers = loggers ?? NullLoggerFactory.Instance;
    }

    public override IReadOnlyList<PluginOperation> SupportedOperations =>
        [PluginOperation.Query, PluginOperation.Read, PluginOperation.List, PluginOperation.Execute, PluginOperation.Custom];

    /// <summary>
    /// The connections page (placed on /me/connections): the user's connections from
    /// <c>connections_list</c>, each one's connect, disconnect and remove, and a dialog that runs
    /// <c>add_connection</c> with the fields it takes.
    /// </summary>
    public IReadOnlyList<PluginPageDefinition> GetPages() =>
    [
        new PluginPageDefinition
        {
            Key = "connections",
            Title = "SQL connections",
            Icon = "Database",
            Components =
            [
                new GridComponent
                {
                    // Grid rows come from the connections_list operation. The detail child is fed
                    // each row's name, and its actions send that name as the "connection"
                    // parameter. Connect and Disconnect appear only for the matching status.
                    DataSource = "connections_list",
                    Columns =
                    [
                        new() { Field = "status", Display = "status-dot" },
                        new() { Field = "name", Title = "Connection" },
                        new() { Field = "provider", Title = "Provider" },
                        new() { Field = "reachability", Title = "Reachability" },
                    ],
                    Actions = [new ActionDefinition { Label = "Add connection", Icon = "add", Dialog = "sql-add-connection" }],
                    Children =
                    [
                        new DetailComponent
                        {
                            Key = "connection-detail",
                            DataSourceParam = "name",
                            Sections =
                            [
                                new DetailSection
                                {
                                    Title = "Connection",
                                    Display = "key-value",
                                    Fields = ["name", "provider", "reachability", "bridgeId", "status"],
                                },
                            ],
                            Actions =
                            [
                                new ActionDefinition { Label = "Connect", Operation = "connect", Param = "name", ParamKey = "connection", ShowWhen = "status=Disconnected" },
                                new ActionDefinition { Label = "Disconnect", Operation = "disconnect", Param = "name", ParamKey = "connection", ShowWhen = "status=Connected" },
                                new ActionDefinition { Label = "Remove", Icon = "delete", Operation = "remove_connection", Param = "name", ParamKey = "connection", Color = "error" },
                            ],
                        },
                    ],
                },
                new DialogComponent
                {
                    Key = "sql-add-connection",
                    Title = "Add a SQL connection",
                    Steps =
                    [
                        new DialogStep
                        {
                            // On submit, the step runs add_connection with each field's Key as a
                            // parameter name. Bridge choices are filled from the "locations"
                            // source, and allowLoopback is sent as the text "false" or "true".
                            Message = "A server connection is opened from the ValraVan server, which checks its host first; " +
                                "an edge connection is reached through one of your bridges.",
                            Operation = "add_connection",
                            SubmitLabel = "Add connection",
                            Fields =
                            [
                                new FormField { Key = "connection", Label = "Name", Required = true },
                                new FormField { Key = "provider", Label = "Provider", Type = "select", Required = true, Options = ["postgres", "sqlserver", "clickhouse"] },
                                new FormField { Key = "connectionString", Label = "Connection string", Type = "password", Required = true },
                                new FormField { Key = "reachability", Label = "Reachability", Type = "select", Options = ["server", "edge"] },
                                new FormField { Key = "bridge", Label = "Location", Type = "select", OptionsSource = "locations" },
                                new FormField { Key = "allowLoopback", Label = "Edge: allow a loopback host", Type = "select", Options = ["false", "true"] },
                            ],
                        },
                    ],
                },
            ],
        },
    ];

    protected override async Task<PluginResult> OnExecuteAsync(PluginRequest request, CancellationToken ct)
    {
        var action = ResolveAction(request);
        // A JSON root that is an array, string or other non-object kind is treated the same as
        // having no parameters.
        var parameters = request.Parameters?.RootElement is { ValueKind: JsonValueKind.Object } p ? p : s_emptyObject;

        IPluginCommand? command;
        try
        {
            // TryCreate returns null for an action it does not know, which is reported as
            // UnknownAction below. A KeyNotFoundException, InvalidOperationException or
            // JsonException raised while building the command becomes InvalidInput carrying its
            // message; other exceptions propagate.
            command = s_resolver.TryCreate(action, parameters, request.Context);
        }
        catch (Exception ex) when (ex is KeyNotFoundException or InvalidOperationException or JsonException)
        {
            throw new PluginException($"'{action}' could not be built from the supplied arguments: {ex.Message}",
                PluginErrorCodes.InvalidInput);
        }

        if (command is null)
            throw new PluginException($"Unknown action: {action}", PluginErrorCodes.UnknownAction);

        // Handlers report only by setting properties on the command, so ToResult must run after
        // dispatch has completed.
        await DispatchAsync(command, ct);
        return ToResult(command);
    }

    /// <summary>
    /// A new handler is built for every command. Connect, add, remove, update and rebind call
    /// Credentials(), which throws CredentialsNotConfigured before the handler exists. The bag
    /// handlers get the base class's KnowledgeStore. A command type not listed here fails with
    /// OperationNotSupported.
    /// </summary>
    private Task DispatchAsync(IPluginCommand command, CancellationToken ct) => command switch
    {
        SqlQueryCommand c => new SqlQueryHandler(_connections).HandleAsync(c, ct),
        SqlExplainCommand c => new SqlExplainHandler(_connections).HandleAsync(c, ct),
        SqlCatalogCommand c => new SqlCatalogHandler(_connections, _options).HandleAsync(c, ct),
        SqlSchemaCommand c => new SqlSchemaHandler(_connections).HandleAsync(c, ct),
        SqlDescribeCommand c => new SqlDescribeHandler(_connections).HandleAsync(c, ct),
        SqlConnectCommand c => new SqlConnectHandler(_connections, _options, Credentials(), _loggers.CreateLogger<SqlConnectHandler>()).HandleAsync(c, ct),
        SqlDisconnectCommand c => new SqlDisconnectHandler(_connections).HandleAsync(c, ct),
        SqlAddConnectionCommand c => new SqlAddConnectionHandler(_connections, _options, Credentials(), _loggers.CreateLogger<SqlAddConnectionHandler>()).HandleAsync(c, ct),
        SqlRemoveConnectionCommand c => new SqlRemoveConnectionHandler(_connections, _options, Credentials()).HandleAsync(c, ct),
        SqlUpdateConnectionCommand c => new SqlUpdateConnectionHandler(_connections, _options, Credentials()).HandleAsync(c, ct),
        SqlRebindConnectionCommand c => new SqlRebindConnectionHandler(Credentials()).HandleAsync(c, ct),
        SqlConnectionsListCommand c => new SqlConnectionsListHandler(_connections, _options, _credentials).HandleAsync(c, ct),
        SqlConnectionStatsCommand c => new SqlConnectionStatsHandler(_connections).HandleAsync(c, ct),
        SqlBagSaveCommand c => new SqlBagSaveHandler(KnowledgeStore).HandleAsync(c, ct),
        SqlBagListCommand c => new SqlBagListHandler(KnowledgeStore).HandleAsync(c, ct),
        SqlBagGetCommand c => new SqlBagGetHandler(KnowledgeStore).HandleAsync(c, ct),
        SqlBagEditCommand c => new SqlBagEditHandler(KnowledgeStore).HandleAsync(c, ct),
        SqlBagDeleteCommand c => new SqlBagDeleteHandler(KnowledgeStore).HandleAsync(c, ct),
        _ => throw new PluginException($"No handler for {command.OperationName}", PluginErrorCodes.OperationNotSupported),
    };

    /// <summary>
    /// Throws instead of returning null, so handlers that take a credential resolver never see a
    /// missing one.
    /// </summary>
    private IUserCredentialResolver Credentials() => _credentials
        ?? throw new PluginException("No credential store is available to the plugin.", PluginErrorCodes.CredentialsNotConfigured);

    /// <summary>
    /// The command's Response as a collection or item; otherwise its SavedId or Success flag.
    /// </summary>
    private PluginResult ToResult(IPluginCommand command)
    {
        var type = command.GetType();
        // Properties are looked up by name on the command's runtime type; a command without a
        // Response property yields null here.
        var response = type.GetProperty("Response")?.GetValue(command);
        if (response is SqlCollectionResponse collection)
            return Collection(collection.Items.ToList(), collection.TotalCount, 1, collection.Items.Count);
        if (response is not null)
            return Ok(response);
        if (type.GetProperty("SavedId")?.GetValue(command) is string id)
            return Ok(new { id });
        // A command without a Success property, or whose Success is not a bool, reports success =
        // true. For example, a bag_delete with Success false gives { success = false }, and a
        // disconnect result with none of the three properties gives { success = true }.
        return Ok(new { success = type.GetProperty("Success")?.GetValue(command) as bool? ?? true });
    }

    /// <summary>
    /// The "action" parameter, else the operation string with ':' as '_' (so "db:query" reads
    /// "db_query"), else the operation name; lower-cased.
    /// </summary>
    private static string ResolveAction(PluginRequest request)
    {
        // An explicit action parameter wins over the operation, so a request may name any action
        // whatever its operation.
        var action = Get<string>(request, "action");
        if (!string.IsNullOrEmpty(action))
            return action.ToLowerInvariant();
        if (!string.IsNullOrEmpty(request.OperationString))
            return request.OperationString.Replace(':', '_').ToLowerInvariant();
        // The last fallback is the enum name, for example PluginOperation.Query becomes "query".
        return request.Operation.ToString().ToLowerInvariant();
    }

    /// <summary>Binds <paramref name="value"/> (null as DBNull) under <paramref name="name"/>.</summary>
    public static void AddParam(DbCommand cmd, string name, object? value)
    {
        var p = cmd.CreateParameter();
        // The name is used exactly as given; no provider prefix is added.
        p.ParameterName = name;
        // ADO.NET expects DBNull.Value rather than null for a SQL NULL parameter value.
        p.Value = value ?? DBNull.Value;
        cmd.Parameters.Add(p);
    }

    /// <summary>
    /// Reads up to <paramref name="maxRows"/> rows (all when 0 or less), each as a JSON object keyed
    /// by column name. Numbers and booleans stay JSON numbers and booleans, dates are ISO 8601,
    /// binary is base64, other values are their invariant text.
    /// </summary>
    public static async Task<List<JsonDocument>> ReadResultsAsync(DbDataReader reader, int maxRows, CancellationToken ct)
    {
        var rows = new List<JsonDocument>();
        // The cap is checked before ReadAsync, so at the limit no further row is fetched. With
        // maxRows 2, two rows are read and any remaining rows are left unread.
        while ((maxRows <= 0 || rows.Count < maxRows) && await reader.ReadAsync(ct))
        {
            using var buffer = new MemoryStream();
            // The writer must be disposed, and so flushed, before the buffer's bytes are parsed
            // below.
            using (var writer = new Utf8JsonWriter(buffer))
            {
                writer.WriteStartObject();
                for (var i = 0; i < reader.FieldCount; i++)
                {
                    // Each column name becomes a property name exactly as the reader reports it.
                    writer.WritePropertyName(reader.GetName(i));
                    // IsDBNull is checked first, so a database NULL becomes JSON null rather than
                    // being converted as a value.
                    WriteValue(writer, reader.IsDBNull(i) ? null : reader.GetValue(i));
                }
                writer.WriteEndObject();
            }
            rows.Add(JsonDocument.Parse(buffer.ToArray()));
        }
        return rows;
    }

    private static void WriteValue(Utf8JsonWriter writer, object? value)
    {
        switch (value)
        {
            case null: writer.WriteNullValue(); break;
            case bool b: writer.WriteBooleanValue(b); break;
            // Smaller integer types are widened to long; for example a short 7 is written as 7.
            case byte or sbyte or short or ushort or int or uint or long:
                writer.WriteNumberValue(Convert.ToInt64(value, CultureInfo.InvariantCulture)); break;
            // ulong has its own case because values above long.MaxValue do not fit
            // Convert.ToInt64.
            case ulong ul: writer.WriteNumberValue(ul); break;
            case decimal m: writer.WriteNumberValue(m); break;
            // NaN and infinities fail the finite guards and fall through to the default case,
            // where they are written as the strings "NaN" or "Infinity", since JSON numbers cannot
            // hold them.
            case double d when double.IsFinite(d): writer.WriteNumberValue(d); break;
            case float f when float.IsFinite(f): writer.WriteNumberValue(f); break;
            // The round-trip "O" format keeps full fractional seconds and the kind or offset.
            case DateTime dt: writer.WriteStringValue(dt.ToString("O", CultureInfo.InvariantCulture)); break;
            case DateTimeOffset dto: writer.WriteStringValue(dto.ToString("O", CultureInfo.InvariantCulture)); break;
            // For a DateOnly, "O" gives the yyyy-MM-dd form.
            case DateOnly day: writer.WriteStringValue(day.ToString("O", CultureInfo.InvariantCulture)); break;
            // byte[] is matched before Array, so binary columns become a base64 string rather than
            // an array of numbers.
            case byte[] bytes: writer.WriteBase64StringValue(bytes); break;
            // Other arrays are serialized with their runtime element type; for example an int[]
            // becomes a JSON array of numbers.
            case Array array: JsonSerializer.Serialize(writer, array, array.GetType()); break;
            // Everything else, such as Guid, TimeSpan or string, is written as its
            // invariant-culture text.
            default: writer.WriteStringValue(Convert.ToString(value, CultureInfo.InvariantCulture)); break;
        }
    }
}
