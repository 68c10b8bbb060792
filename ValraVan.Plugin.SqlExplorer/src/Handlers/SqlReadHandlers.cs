/*
 * Handlers for the read side of the SQL explorer: ad-hoc queries, execution plans, schema listings
 * and full table descriptions. Each handler first finds the caller's open connection through
 * ConnectionManager and fails with NotConnected when there is none. It then builds one or more SQL
 * texts and runs them through SqlRead.RunAsync, which binds named parameters, applies the
 * connection's command timeout and turns each row into a JSON document. Query and explain texts
 * are checked by SqlStatementValidator first. Schema and describe run dialect-built catalog
 * queries with the table and schema bound as tableName and schemaName.
 */
using System.Data.Common;
using System.Text.Json;
using Dispatch;
using ValraVan.Plugin.Abstractions;
using ValraVan.Plugin.SDK;

namespace ValraVan.Plugin.SqlExplorer.Handlers
{
    using Commands;

    /// <summary>
    /// Runs a read-only statement on the user's open connection. The statement must pass
    /// <see cref="SqlStatementValidator"/> (VALIDATION_FAILED otherwise); named values in Params are
    /// bound as parameters; rows are capped at the smaller of the client's MaxRows and the
    /// connection's own cap.
    /// </summary>
    public sealed class SqlQueryHandler : ISendHandler<SqlQueryCommand>
    {
        private readonly ConnectionManager _connectionManager;

        public SqlQueryHandler(ConnectionManager connectionManager) => _connectionManager = connectionManager;

        public async Task HandleAsync(SqlQueryCommand message, CancellationToken ct)
        {
            // Looking the connection up through Get also counts as a use, so Uses and LastUsedAt
            // move with every query.
            var conn = SqlRead.RequireConnection(_connectionManager, message.Context, message.Connection);
            SqlRead.EnsureReadOnly(message.Sql);

            // A connection cap above 0 wins when the client asks for nothing or for more. With a
            // cap of 1000, a client MaxRows of 0 gives 1000, 50 gives 50 and 5000 gives 1000. With
            // a cap of 0 the client's value is used as is, and 0 or less then reads every row.
            var limit = conn.MaxRows > 0 && (message.MaxRows <= 0 || message.MaxRows > conn.MaxRows)
                ? conn.MaxRows
                : message.MaxRows;

            var args = new List<(string, object?)>();
            // Only a JSON object is bound; an array or any other kind of Params binds nothing.
            // Each property name becomes the parameter name verbatim, and its value is converted
            // by ToClr.
            if (message.Params.ValueKind == JsonValueKind.Object)
                foreach (var p in message.Params.EnumerateObject())
                    args.Add((p.Name, SqlRead.ToClr(p.Value)));

            var items = await SqlRead.RunAsync(conn, message.Sql, limit, args, ct);
            // TotalCount is the number of rows returned after capping, so it cannot show whether
            // the statement had more rows.
            message.Response = new SqlCollectionResponse { Items = items, TotalCount = items.Count };
        }
    }

    /// <summary>
    /// Returns the dialect's execution plan for a read-only statement; the statement itself is
    /// validated like a query and never run.
    /// </summary>
    public sealed class SqlExplainHandler : ISendHandler<SqlExplainCommand>
    {
        private readonly ConnectionManager _connectionManager;

        public SqlExplainHandler(ConnectionManager connectionManager) => _connectionManager = connectionManager;

        public async Task HandleAsync(SqlExplainCommand message, CancellationToken ct)
        {
            var conn = SqlRead.RequireConnection(_connectionManager, message.Context, message.Connection);
            SqlRead.EnsureReadOnly(message.Sql);

            // The validator sees only the caller's statement, not the dialect's wrapped explain
            // text. No parameters are bound and the connection's own cap limits the plan rows.
            var items = await SqlRead.RunAsync(conn, conn.Dialect.WrapExplain(message.Sql), conn.MaxRows, [], ct);
            message.Response = new SqlCollectionResponse { Items = items, TotalCount = items.Count };
        }
    }

    /// <summary>
    /// The columns of one table when Table is given, else the dialect's schema overview (tables with
    /// their column counts).
    /// </summary>
    public sealed class SqlSchemaHandler : ISendHandler<SqlSchemaCommand>
    {
        private readonly ConnectionManager _connectionManager;

        public SqlSchemaHandler(ConnectionManager connectionManager) => _connectionManager = connectionManager;

        public async Task HandleAsync(SqlSchemaCommand message, CancellationToken ct)
        {
            var conn = SqlRead.RequireConnection(_connectionManager, message.Context, message.Connection);
            // A null or empty Table runs the overview with no bound arguments; otherwise the
            // columns query gets tableName, plus schemaName when a schema is given.
            var items = string.IsNullOrEmpty(message.Table)
                ? await SqlRead.RunAsync(conn, conn.Dialect.GetSchemaOverviewQuery(), conn.MaxRows, [], ct)
                : await SqlRead.RunAsync(conn, conn.Dialect.GetColumnsQuery(message.Table, message.Schema), conn.MaxRows,
                    SqlRead.TableArgs(message.Table, message.Schema), ct);
            message.Response = new SqlCollectionResponse { Items = items, TotalCount = items.Count };
        }
    }

    /// <summary>
    /// One table described in a single payload: <c>columns</c>, <c>indexes</c>, <c>triggers</c> and
    /// <c>relationships</c> arrays, each from the dialect's catalog query, scoped to Database when
    /// given.
    /// </summary>
    public sealed class SqlDescribeHandler : ISendHandler<SqlDescribeCommand>
    {
        private readonly ConnectionManager _connectionManager;

        public SqlDescribeHandler(ConnectionManager connectionManager) => _connectionManager = connectionManager;

        public async Task HandleAsync(SqlDescribeCommand message, CancellationToken ct)
        {
            var conn = SqlRead.RequireConnection(_connectionManager, message.Context, message.Connection);
            var dialect = conn.Dialect;
            // The four catalog queries run one after another on the same connection, in this
            // order, each with the same table arguments. Their names become the payload's array
            // property names.
            var parts = new (string Name, string Sql)[]
            {
                ("columns", dialect.GetColumnsQuery(message.Table, message.Schema)),
                ("indexes", dialect.GetIndexesQuery(message.Table, message.Schema)),
                ("triggers", dialect.GetTriggersQuery(message.Table, message.Schema)),
                ("relationships", dialect.GetRelationshipsQuery(message.Table, message.Schema)),
            };

            using var buffer = new MemoryStream();
            // The inner block disposes the writer, which flushes it into the buffer before ToArray
            // reads the bytes below.
            using (var writer = new Utf8JsonWriter(buffer))
            {
                writer.WriteStartObject();
                writer.WriteString("table", message.Table);
                writer.WriteString("schema", message.Schema);
                foreach (var (name, sql) in parts)
                {
                    // Database scoping is applied by the dialect only when Database is not blank;
                    // otherwise the catalog query runs unchanged.
                    var query = string.IsNullOrWhiteSpace(message.Database) ? sql : dialect.ScopeCatalogToDatabase(sql, message.Database);
                    var rows = await SqlRead.RunAsync(conn, query, conn.MaxRows, SqlRead.TableArgs(message.Table, message.Schema), ct);
                    writer.WriteStartArray(name);
                    // Each row document is disposed as soon as its root is copied into the writer,
                    // so no row outlives this loop.
                    foreach (var row in rows)
                        using (row)
                            row.RootElement.WriteTo(writer);
                    writer.WriteEndArray();
                }
                writer.WriteEndObject();
            }
            // The combined payload is parsed into a new document that becomes the command's
            // Response.
            message.Response = JsonDocument.Parse(buffer.ToArray());
        }
    }

    /// <summary>Shared steps of the read handlers.</summary>
    internal static class SqlRead
    {
        /// <summary>
        /// Get also marks the connection used. A missing connection, including one never opened for
        /// this user, throws NotConnected.
        /// </summary>
        public static ActiveConnection RequireConnection(ConnectionManager manager, ScopeContext context, string connection)
            => manager.Get(context.UserId, connection)
               ?? throw new PluginException($"Connection '{connection}' not active.", PluginErrorCodes.NotConnected);

        public static void EnsureReadOnly(string sql)
        {
            // An invalid verdict always carries its error text, as the Invalid factory requires
            // one, so Error is not null on that path.
            var verdict = SqlStatementValidator.Validate(sql);
            if (!verdict.IsValid)
                throw new PluginException(verdict.Error!, PluginErrorCodes.ValidationFailed);
        }

        public static List<(string, object?)> TableArgs(string table, string? schema)
        {
            // tableName is always bound; schemaName is added only for a non-empty schema, so a
            // dialect query may see just one argument.
            var args = new List<(string, object?)> { ("tableName", table) };
            if (!string.IsNullOrEmpty(schema))
                args.Add(("schemaName", schema));
            return args;
        }

        /// <summary>Runs <paramref name="sql"/>; a driver error becomes QUERY_FAILED.</summary>
        public static async Task<List<JsonDocument>> RunAsync(ActiveConnection conn, string sql, int maxRows,
            IEnumerable<(string Name, object? Value)> args, CancellationToken ct)
        {
            // The command is disposed when RunAsync returns, after the reader that reads from it.
            using var cmd = conn.Connection.CreateCommand();
            cmd.CommandText = sql;
            cmd.CommandTimeout = conn.QueryTimeoutSeconds;
            foreach (var (name, value) in args)
                SqlExplorerPlugin.AddParam(cmd, name, value);
            try
            {
                using var reader = await cmd.ExecuteReaderAsync(ct);
                return await SqlExplorerPlugin.ReadResultsAsync(reader, maxRows, ct);
            }
            catch (DbException ex)
            {
                throw new PluginException($"Query failed: {ex.Message}", "QUERY_FAILED", ex);
            }
        }

        /// <summary>A JSON parameter value as the CLR value to bind.</summary>
        public static object? ToClr(JsonElement value) => value.ValueKind switch
        {
            JsonValueKind.String => value.GetString(),
            JsonValueKind.Number => value.TryGetInt64(out var l) ? l : value.GetDouble(),
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            JsonValueKind.Null or JsonValueKind.Undefined => null,
            _ => value.GetRawText(),
        };
    }
}
