/*
 * Integration tests for SqlExplorerPlugin against a real PostgreSQL. For each test,
 * InitializeAsync creates a random schema holding items and item_tags, and connects user "u1" to
 * the configured connection "main" through the shared ConnectionManager. DisposeAsync drops the
 * schema and disposes the manager. Most calls go through Run, which sends a Custom operation named
 * by string, with anonymous parameters serialized to JSON, for u1 in tenant t1. Connection checks
 * and connection adding call the manager or handlers directly. Saved queries go to an in-memory
 * knowledge store.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using Npgsql;
using ValraVan.Plugin.Abstractions;
using ValraVan.Plugin.SDK;
using ValraVan.Plugin.SqlExplorer;
using ValraVan.Plugin.SqlExplorer.Commands;
using ValraVan.Plugin.SqlExplorer.Dialects;
using ValraVan.Plugin.SqlExplorer.Handlers;
using ValraVan.Tests.Plugins.Mail;

namespace ValraVan.Tests.Plugins.SqlExplorer;

/// <summary>
/// The plugin's jobs against the real PostgreSQL named by VALRAVAN_TEST_POSTGRES: each test gets its
/// own schema with two small tables, opened as the configured connection "main".
/// </summary>
public sealed class SqlExplorerTests : IAsyncLifetime
{
    private static readonly string ConnectionString =
        Environment.GetEnvironmentVariable("VALRAVAN_TEST_POSTGRES")
        ?? "Host=127.0.0.1;Port=5432;Username=postgres;Password=postgres;Database=postgres";

    /// <summary>
    /// Eight hex digits from a new GUID give each test its own schema, so runs on the same server
    /// do not collide.
    /// </summary>
    private readonly string _schema = "sqlx_" + Guid.NewGuid().ToString("N")[..8];
    private readonly ScopeContext _user = ScopeContext.FromAuthenticated("u1", "t1");
    private readonly IOptions<SqlExplorerOptions> _options = Options.Create(new SqlExplorerOptions
    {
        Connections = [new ConnectionDefinition { Name = "main", Provider = "postgres" }],
    });
    /// <summary>
    /// The plugin and the tests share one manager, so the connection opened in InitializeAsync is
    /// the one the plugin's queries find.
    /// </summary>
    private readonly ConnectionManager _manager;
    private readonly MemoryKnowledgeStore _knowledge = new();
    private readonly SqlExplorerPlugin _plugin;

    public SqlExplorerTests()
    {
        _manager = new ConnectionManager(_options);
        _plugin = new SqlExplorerPlugin(_manager, _options, knowledgeStore: _knowledge);
    }

    public async Task InitializeAsync()
    {
        // "MAIN" here, like "Main" in the disconnect test, reaches the connection defined as
        // "main", so connection names match regardless of case.
        var active = await _manager.ConnectAsync("u1", "MAIN", DialectFactory.Create("postgres"), ConnectionString, 30, 1000);
        // unnest pairs the three arrays by position, giving rows (1, bolt, 0.25), (2, nut, 0.10)
        // and (3, gear, 4.50).
        await Exec(active, $"""
            CREATE SCHEMA {_schema};
            CREATE TABLE {_schema}.items (id int PRIMARY KEY, name text, price numeric(6,2));
            CREATE TABLE {_schema}.item_tags (item_id int REFERENCES {_schema}.items(id), tag text);
            INSERT INTO {_schema}.items SELECT * FROM unnest(@ids, @names, @prices);
            """, ("ids", new[] { 1, 2, 3 }), ("names", new[] { "bolt", "nut", "gear" }), ("prices", new[] { 0.25m, 0.10m, 4.50m }));
    }

    public async Task DisposeAsync()
    {
        // Drops the schema over a plain connection of its own, then disposes the manager, which
        // owns u1's connection.
        await using (var conn = new NpgsqlConnection(ConnectionString))
        {
            await conn.OpenAsync();
            await using var cmd = new NpgsqlCommand($"DROP SCHEMA IF EXISTS {_schema} CASCADE", conn);
            await cmd.ExecuteNonQueryAsync();
        }
        await _manager.DisposeAsync();
    }

    [Fact]
    public async Task Read_only_query_returns_rows_with_bound_params_capped_at_max_rows()
    {
        // @params is the escaped keyword and serializes as "params". With min 1 all three rows
        // match, maxRows 2 keeps only bolt and nut, and ORDER BY id makes that cut fixed.
        var result = await Run("db:query", new
        {
            connection = "main",
            sql = $"SELECT id, name, price FROM {_schema}.items WHERE id >= @min ORDER BY id",
            @params = new { min = 1 },
            maxRows = 2,
        });

        Assert.True(result.Success, result.Error);
        Assert.Equal(2, result.Items!.Count);
        var first = result.Items[0].RootElement;
        Assert.Equal(1, first.GetProperty("id").GetInt32());
        Assert.Equal("bolt", first.GetProperty("name").GetString());
        Assert.Equal(0.25m, first.GetProperty("price").GetDecimal());
        Assert.Equal("nut", result.Items[1].RootElement.GetProperty("name").GetString());
    }

    /// <summary>
    /// Rows: a plain DELETE, a DROP hidden after a SELECT, a DELETE inside a WITH clause, and an
    /// UPDATE sent to explain.
    /// </summary>
    [Theory]
    [InlineData("query", "DELETE FROM {0}.items")]
    [InlineData("query", "SELECT 1; DROP TABLE {0}.items")]
    [InlineData("query", "WITH x AS (SELECT 1) DELETE FROM {0}.items")]
    [InlineData("explain", "UPDATE {0}.items SET name = 'x'")]
    public async Task Writes_are_refused_before_reaching_the_database(string op, string sql)
    {
        var result = await Run(op, new { connection = "main", sql = string.Format(sql, _schema) });

        Assert.False(result.Success);
        Assert.Equal(PluginErrorCodes.ValidationFailed, result.ErrorCode);
        // Counting three rows afterwards shows the refused statement never reached the database.
        var count = await Run("query", new { connection = "main", sql = $"SELECT count(*) AS n FROM {_schema}.items" });
        Assert.Equal(3, count.Items![0].RootElement.GetProperty("n").GetInt32());
    }

    [Fact]
    public async Task Catalog_lists_tables_by_schema_pattern_and_page_and_describes_a_table()
    {
        var all = await Run("tables", new { connection = "main", schema = _schema });
        // The tables come back sorted by name, so "item_tags" comes before "items".
        Assert.Equal(["item_tags", "items"], all.Items!.Select(i => i.RootElement.GetProperty("table_name").GetString()));

        // "db_tables" is accepted like "tables". The pattern "tag" matches only item_tags.
        var matched = await Run("db_tables", new { connection = "main", schema = _schema, pattern = "tag" });
        Assert.Equal("item_tags", Assert.Single(matched.Items!).RootElement.GetProperty("table_name").GetString());

        // Skipping one and taking one leaves "items", and total_count is 2 because it counts every
        // match, not just the page.
        var page = await Run("tables", new { connection = "main", schema = _schema, skip = 1, take = 1 });
        var row = Assert.Single(page.Items!).RootElement;
        Assert.Equal("items", row.GetProperty("table_name").GetString());
        Assert.Equal(2, row.GetProperty("total_count").GetInt32());

        var described = await Run("describe", new { connection = "main", schema = _schema, table = "item_tags" });
        var doc = described.Item!.RootElement;
        Assert.Equal(["item_id", "tag"], doc.GetProperty("columns").EnumerateArray().Select(c => c.GetProperty("column_name").GetString()));
        Assert.Equal("items", doc.GetProperty("relationships")[0].GetProperty("foreign_table_name").GetString());
    }

    [Fact]
    public async Task Describe_lists_a_foreign_key_that_references_a_table_in_another_schema()
    {
        var other = _schema + "_ref";
        await using var conn = new NpgsqlConnection(ConnectionString);
        await conn.OpenAsync();
        // The second schema is built over a separate connection and dropped in finally. The parts
        // table goes away with _schema in DisposeAsync.
        await using (var create = new NpgsqlCommand($"""
            CREATE SCHEMA {other};
            CREATE TABLE {other}.makers (id int PRIMARY KEY);
            CREATE TABLE {_schema}.parts (id int, maker_id int REFERENCES {other}.makers(id));
            """, conn))
            await create.ExecuteNonQueryAsync();
        try
        {
            var described = await Run("describe", new { connection = "main", schema = _schema, table = "parts" });
            var fk = Assert.Single(described.Item!.RootElement.GetProperty("relationships").EnumerateArray());
            Assert.Equal((other, "makers", "id"), (fk.GetProperty("foreign_table_schema").GetString(),
                fk.GetProperty("foreign_table_name").GetString(), fk.GetProperty("foreign_column_name").GetString()));
        }
        finally
        {
            await using var drop = new NpgsqlCommand($"DROP SCHEMA {other} CASCADE", conn);
            await drop.ExecuteNonQueryAsync();
        }
    }

    [Fact]
    public async Task Connections_open_only_under_defined_names_and_disconnect_ends_queries()
    {
        // "other" is not among the configured connections, so it is refused with
        // CONNECTION_NOT_FOUND.
        var undefined = await Assert.ThrowsAsync<PluginException>(() =>
            _manager.ConnectAsync("u1", "other", DialectFactory.Create("postgres"), ConnectionString, 30, 10));
        Assert.Equal("CONNECTION_NOT_FOUND", undefined.ErrorCode);

        // Another user does not see u1's open connection.
        var otherUser = await _plugin.ExecuteAsync(new PluginRequest
        {
            OperationString = "query",
            Parameters = JsonSerializer.SerializeToDocument(new { connection = "main", sql = "SELECT 1" }),
            Context = ScopeContext.FromAuthenticated("u2", "t1"),
        });
        // Open connections are kept per user: u2 never connected, so its query gets NotConnected
        // even though u1 holds "main".
        Assert.Equal(PluginErrorCodes.NotConnected, otherUser.ErrorCode);

        // After u1 disconnects, u1's own query is refused in the same way.
        Assert.True((await Run("disconnect", new { connection = "Main" })).Success);
        Assert.Equal(PluginErrorCodes.NotConnected, (await Run("query", new { connection = "main", sql = "SELECT 1" })).ErrorCode);
    }

    [Fact]
    public async Task Connect_refuses_a_loopback_host()
    {
        var handler = new SqlConnectHandler(_manager, _options, new NoCredentials(), NullLogger<SqlConnectHandler>.Instance);
        var command = new SqlConnectCommand { Connection = "main", ConnectionString = "Host=127.0.0.1;Username=x", Context = _user };

        var ex = await Assert.ThrowsAsync<PluginException>(() => handler.HandleAsync(command, default));
        Assert.Equal("SSRF_BLOCKED", ex.ErrorCode);
    }

    [Fact]
    public async Task A_users_connection_is_added_and_removed_apart_from_other_users_and_the_configured_ones()
    {
        // Adds a connection named "mine" for the given user. Remove always acts as u1.
        Task Add(ScopeContext user) => new SqlAddConnectionHandler(_manager, _options, new CredentialDocs(), NullLogger<SqlAddConnectionHandler>.Instance).HandleAsync(
            new SqlAddConnectionCommand { Connection = "mine", Provider = "postgres", ConnectionString = ConnectionString, Reachability = "edge", Context = user }, default);
        Task Remove(string name) => new SqlRemoveConnectionHandler(_manager, _options, new CredentialDocs())
            .HandleAsync(new SqlRemoveConnectionCommand { Connection = name, Context = _user }, default);

        await Add(_user);
        await Add(ScopeContext.FromAuthenticated("u2", "t1"));
        await Remove("mine");
        // A configured connection cannot be removed by a user and reads as CONNECTION_NOT_FOUND.
        Assert.Equal("CONNECTION_NOT_FOUND", (await Assert.ThrowsAsync<PluginException>(() => Remove("main"))).ErrorCode);

        // u2 can still open both its own "mine" and the configured "main", so u1's removal touched
        // only u1's entry.
        foreach (var name in new[] { "mine", "main" })
            await _manager.ConnectAsync("u2", name, DialectFactory.Create("postgres"), ConnectionString, 30, 10);
    }

    [Fact]
    public async Task Saved_queries_round_trip_through_save_get_edit_list_and_delete()
    {
        // params are passed as a JSON string, yet bag_get returns them as an array, and the
        // connection comes back as "scope".
        var saved = await Run("bag_save", new
        {
            name = "cheap items",
            purpose = "items under a price",
            sql = "SELECT * FROM items WHERE price < @max",
            connection = "main",
            tags = new[] { "pricing" },
            @params = """[{"name":"max","type":"numeric"}]""",
        });
        var id = saved.Item!.RootElement.GetProperty("id").GetString()!;

        Assert.True((await Run("bag_edit", new { id, purpose = "items below a price" })).Success);
        var got = (await Run("bag_get", new { id })).Item!.RootElement;
        Assert.Equal("items below a price", got.GetProperty("purpose").GetString());
        Assert.Equal("SELECT * FROM items WHERE price < @max", got.GetProperty("sql").GetString());
        Assert.Equal("max", got.GetProperty("params")[0].GetProperty("name").GetString());
        Assert.Equal("main", got.GetProperty("scope").GetString());

        // The query "price" finds the single saved entry, which contains that word in its purpose
        // and its SQL.
        var listed = await Run("bag_list", new { query = "price" });
        Assert.Equal(id, Assert.Single(listed.Items!).RootElement.GetProperty("id").GetString());

        Assert.True((await Run("bag_delete", new { id })).Success);
        // After deletion, the same id is reported as NOT_FOUND.
        Assert.Equal("NOT_FOUND", (await Run("bag_get", new { id })).ErrorCode);
    }

    private Task<PluginResult> Run(string operation, object parameters) => _plugin.ExecuteAsync(new PluginRequest
    {
        Operation = PluginOperation.Custom,
        OperationString = operation,
        Parameters = JsonSerializer.SerializeToDocument(parameters),
        Context = _user,
    });

    private static async Task Exec(ActiveConnection active, string sql, params (string Name, object Value)[] values)
    {
        // The cast gives access to Npgsql's AddWithValue, which maps the int, string and decimal
        // arrays to PostgreSQL arrays for unnest.
        await using var cmd = (NpgsqlCommand)active.Connection.CreateCommand();
        cmd.CommandText = sql;
        foreach (var (name, value) in values) cmd.Parameters.AddWithValue(name, value);
        await cmd.ExecuteNonQueryAsync();
    }
}
