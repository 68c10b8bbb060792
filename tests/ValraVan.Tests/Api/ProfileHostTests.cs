using System.Buffers.Text;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using Npgsql;
using ValraVan.StandIns;

namespace ValraVan.Tests.Api;

/// <summary>A PostgreSQL database of its own for one host, dropped afterwards.</summary>
public sealed class HostDatabase : IAsyncDisposable
{
    /// <summary>The server VALRAVAN_TEST_POSTGRES names, else this machine's.</summary>
    internal static readonly string Server =
        Environment.GetEnvironmentVariable("VALRAVAN_TEST_POSTGRES")
        ?? "Host=127.0.0.1;Port=5432;Username=postgres;Password=postgres;Database=postgres";

    /// <summary>
    /// Only the database name is swapped into the server's connection string. Pooling is off, so
    /// each connection really closes on dispose and none stays open to the test database.
    /// </summary>
    private HostDatabase(string name) =>
        ConnectionString = new NpgsqlConnectionStringBuilder(Server) { Database = name, Pooling = false }.ConnectionString;

    public string ConnectionString { get; }

    public static async Task<HostDatabase> CreateAsync()
    {
        // The name joins a fixed prefix with a GUID in format N (hex digits, no hyphens), so
        // parallel tests get distinct databases and the name needs nothing beyond the double
        // quotes of the CREATE statement.
        var db = new HostDatabase($"i19a_host_{Guid.NewGuid():N}");
        // CREATE DATABASE cannot run on a database that does not exist yet, so it goes through
        // AdminAsync. The name is read back from the builder rather than kept in a field.
        await AdminAsync($"CREATE DATABASE \"{new NpgsqlConnectionStringBuilder(db.ConnectionString).Database}\"");
        return db;
    }

    /// <summary>
    /// Each value becomes an unnamed NpgsqlParameter, matched in order to $1, $2 and so on in the
    /// SQL. The scalar result, a count(*) bigint in these tests, is converted to long.
    /// </summary>
    public async Task<long> CountAsync(string sql, params object[] values)
    {
        await using var connection = new NpgsqlConnection(ConnectionString);
        await connection.OpenAsync();
        await using var command = new NpgsqlCommand(sql, connection);
        foreach (var value in values) command.Parameters.Add(new NpgsqlParameter { Value = value });
        return Convert.ToInt64(await command.ExecuteScalarAsync());
    }

    /// <summary>
    /// WITH (FORCE) ends any sessions still on the database so the drop does not fail on them. IF
    /// EXISTS keeps disposal quiet if the database is already gone.
    /// </summary>
    public async ValueTask DisposeAsync() =>
        await AdminAsync($"DROP DATABASE IF EXISTS \"{new NpgsqlConnectionStringBuilder(ConnectionString).Database}\" WITH (FORCE)");

    /// <summary>
    /// Always connects to the postgres database of the same server, whatever database Server names,
    /// because a database cannot be dropped while connected to it.
    /// </summary>
    private static async Task AdminAsync(string sql)
    {
        await using var connection = new NpgsqlConnection(new NpgsqlConnectionStringBuilder(Server) { Database = "postgres" }.ConnectionString);
        await connection.OpenAsync();
        await using var command = new NpgsqlCommand(sql, connection);
        await command.ExecuteNonQueryAsync();
    }
}

/// <summary>
/// The host on its other storage and profile: PostgreSQL storage in the Standalone profile, and the
/// Server profile (PostgreSQL, the Vault stand-in for secrets, the default GFS3 blob driver) with the
/// Keycloak stand-in or a single principal.
/// </summary>
public sealed class ProfileHostTests
{
    /// <summary>
    /// Only storage moves to PostgreSQL, and vectors stay on SQLite. The checks show that
    /// experiences, the event stream and the workflow tables all land in the per-test database.
    /// </summary>
    [Fact]
    public async Task Standalone_host_on_PostgreSQL_round_trips_an_experience_appends_events_and_seeds_the_workflow_tables()
    {
        // Declared before the host so that, since await using disposes in reverse order, the host
        // stops before its database is dropped.
        await using var db = await HostDatabase.CreateAsync();
        await using var host = await RunningHost.StartAsync(new Dictionary<string, string?>
        {
            ["Storage:Provider"] = "Postgres",
            ["ConnectionStrings:Postgres"] = db.ConnectionString,
            ["Vectors:Driver"] = "sqlite",
        });

        Assert.Equal("PostgreSQL round trip", await RunningHost.ExperienceRoundTripAsync(host.Http, "PostgreSQL round trip"));

        // Staging a focus appends its events, numbered by the Events_Sequence_seq of the 074 migrations.
        await host.CallToolOkAsync("focus_stage", new
        {
            focusKey = "pg-focus", focusText = "events on PostgreSQL", agentId = "agent-1", tasks = """[{"description":"t1"}]""",
        });
        // The check is >= 1 rather than an exact count, so staging may append more than one event
        // for the focus. $1 binds to pg-focus.
        Assert.True(await db.CountAsync("""SELECT count(*) FROM "Events" WHERE "AggregateId" = $1""", "pg-focus") >= 1);

        // The 093 workflow migrations ran: the seeder wrote the system workflow definitions.
        Assert.True(await db.CountAsync("SELECT count(*) FROM process_definition") > 0);
        // The definitions are present, but the instance table in the fresh database is still
        // empty.
        Assert.Equal(0, await db.CountAsync("SELECT count(*) FROM workflow_instance"));
    }

    [Fact]
    public async Task Server_profile_with_Keycloak_takes_a_stand_in_token_and_refuses_none_or_a_tampered_one()
    {
        var (standIns, url) = await StandInServer.StartAsync();
        await using var _ = standIns;
        await using var db = await HostDatabase.CreateAsync();
        var token = await KeycloakUserTokenAsync(url);
        // A temporary directory serves as the host's home and holds the SQLite vectors file that
        // ServerSettings points at.
        var home = Directory.CreateTempSubdirectory("valravan-host-").FullName;
        await using var host = await RunningHost.StartAsync(home, KeycloakSettings(home, url, db));
        using var http = host.Anonymous();

        // Each step below sets or clears the Authorization header on this one client by hand.
        http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        Assert.Equal("Keycloak round trip", await RunningHost.ExperienceRoundTripAsync(http, "Keycloak round trip"));

        // With no header the request carries no credentials. A 401 here shows the route is
        // protected; it does not depend on whether the id any exists.
        http.DefaultRequestHeaders.Authorization = null;
        using (var none = await http.GetAsync("/api/experiences/any"))
            Assert.Equal(HttpStatusCode.Unauthorized, none.StatusCode);

        // The same token with another tenant written into its payload no longer matches its signature.
        var parts = token.Split('.');
        // The middle segment of a JWT is its base64url payload. Rewriting alice's tenant acme as
        // other and re-encoding it leaves the header and signature untouched, so they no longer
        // match.
        var payload = Encoding.UTF8.GetString(Base64Url.DecodeFromChars(parts[1])).Replace("\"acme\"", "\"other\"");
        parts[1] = Base64Url.EncodeToString(Encoding.UTF8.GetBytes(payload));
        http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", string.Join('.', parts));
        using (var tampered = await http.GetAsync("/api/experiences/any"))
            Assert.Equal(HttpStatusCode.Unauthorized, tampered.StatusCode);
    }

    [Fact]
    public async Task Server_profile_with_Keycloak_signs_a_browser_in_through_the_stand_in_and_out_again()
    {
        var (standIns, url) = await StandInServer.StartAsync();
        await using var _ = standIns;
        await using var db = await HostDatabase.CreateAsync();
        var token = await KeycloakUserTokenAsync(url);
        var home = Directory.CreateTempSubdirectory("valravan-host-").FullName;
        var settings = KeycloakSettings(home, url, db);
        settings["Keycloak:OidcClientId"] = "valravan-web";
        await using var host = await RunningHost.StartAsync(home, settings);

        // A browser that follows no redirect and keeps cookies by hand: the sign-in's correlation
        // cookies are Secure, which a CookieContainer sends on https alone.
        var cookies = new Dictionary<string, string>();
        using var browser = new HttpClient(new HttpClientHandler { UseCookies = false, AllowAutoRedirect = false });
        async Task<HttpResponseMessage> Go(string to, HttpContent? form = null, HttpCompletionOption read = HttpCompletionOption.ResponseContentRead)
        {
            using var request = new HttpRequestMessage(form is null ? HttpMethod.Get : HttpMethod.Post, new Uri(new Uri(host.BaseUrl), to)) { Content = form };
            request.Headers.TryAddWithoutValidation("Cookie", string.Join("; ", cookies.Select(c => $"{c.Key}={c.Value}")));
            var response = await browser.SendAsync(request, read);
            foreach (var set in response.Headers.TryGetValues("Set-Cookie", out var values) ? values : [])
                if (set.Split(';')[0].Split('=', 2) is [var name, var value]) cookies[name] = value;
            return response;
        }

        // The sign-in page's Continue runs on the circuit's hub, open to a signed-out browser.
        Assert.Equal(HttpStatusCode.OK, (await Go("/_blazor/negotiate?negotiateVersion=1", new StringContent(""))).StatusCode);
        var signInForm = (await Go("/auth/login?returnUrl=/")).Headers.Location!.ToString();
        Assert.StartsWith($"{url}/keycloak/realms/valravan/protocol/openid-connect/auth?", signInForm);
        var callback = (await Go(signInForm, new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["username"] = "alice", ["password"] = "alice-pw",
        }))).Headers.Location!.ToString();
        // The callback completes the sign-in and redirects to the returnUrl / given at the start.
        Assert.Equal("/", (await Go(callback)).Headers.Location?.OriginalString);
        // The page shows the email given when alice was created, which proves the session belongs
        // to her.
        using (var signedIn = await Go("/"))
            Assert.Contains("alice@example.org", await signedIn.Content.ReadAsStringAsync());

        // The UI's EventSource sends the cookie alone: a heartbeat for her tenant reaches its stream.
        // Every other /api path stays Bearer-only.
        Assert.Equal(HttpStatusCode.Unauthorized, (await Go("/api/experiences/any")).StatusCode);
        // ResponseHeadersRead returns as soon as the headers arrive, because the event stream
        // never finishes its body.
        using var events = await Go("/api/events/stream", read: HttpCompletionOption.ResponseHeadersRead);
        Assert.Equal(HttpStatusCode.OK, events.StatusCode);
        using var reader = new StreamReader(await events.Content.ReadAsStreamAsync());
        Assert.Equal(": connected", await reader.ReadLineAsync());
        using (var api = host.Anonymous())
        {
            api.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
            // A separate client sends the heartbeat with alice's Bearer token. The metadata names
            // her tenant acme, the same tenant as the cookie session reading the stream.
            using var simulated = await api.PostAsJsonAsync("/api/admin/heartbeat/simulate", new
            {
                summary = "Database down", priority = "critical", metadata = new { tenantId = "acme" },
            });
            Assert.Equal(HttpStatusCode.Accepted, simulated.StatusCode);
        }
        // Lines are read until the InboxItemEmitted event name shows up. A null line means the
        // stream ended, which fails the assert. The 30-second token cancels a stream that stays
        // silent.
        using var wait = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        var line = "";
        while (line is not null && line != "event: InboxItemEmitted") line = await reader.ReadLineAsync(wait.Token);
        Assert.NotNull(line);

        // Sign-out goes through Keycloak's end-session endpoint and back; "/" then asks for a sign-in.
        var endSession = (await Go("/auth/logout")).Headers.Location!.ToString();
        await Go((await Go(endSession)).Headers.Location!.ToString());
        // GetLeftPart(Path) drops the query, such as a returnUrl, so only the sign-in path is
        // compared.
        Assert.Equal($"{host.BaseUrl}/auth/login", (await Go("/")).Headers.Location?.GetLeftPart(UriPartial.Path));
    }

    [Fact]
    public async Task Server_profile_with_a_single_principal_starts_and_serves_the_loopback_token()
    {
        var (standIns, url) = await StandInServer.StartAsync();
        await using var _ = standIns;
        await using var db = await HostDatabase.CreateAsync();
        var home = Directory.CreateTempSubdirectory("valravan-host-").FullName;
        var settings = ServerSettings(home, url, db);
        // Only the identity provider is overridden; everything else is the plain Server settings.
        settings["Identity:Provider"] = "singleprincipal";
        await using var host = await RunningHost.StartAsync(home, settings);

        // The round trip goes through host.Http, while the anonymous client below gets 401 on the
        // same kind of route.
        Assert.Equal("Single principal", await RunningHost.ExperienceRoundTripAsync(host.Http, "Single principal"));
        using (var anonymous = host.Anonymous())
        using (var refused = await anonymous.GetAsync("/api/experiences/any"))
            Assert.Equal(HttpStatusCode.Unauthorized, refused.StatusCode);
        // The MCP tools/list call shows the tool surface is up under this identity, with help
        // among its tools.
        var tools = await host.McpAsync("tools/list");
        Assert.Contains(tools.GetProperty("tools").EnumerateArray(), t => t.GetProperty("name").GetString() == "help");
    }

    /// <summary>
    /// The Server profile on PostgreSQL with secrets in the Vault stand-in. Blobs stay on the profile's
    /// GFS3 default, pointed at the stand-ins' address: nothing calls it while these tests run.
    /// </summary>
    private static Dictionary<string, string?> ServerSettings(string home, string standIns, HostDatabase db) => new()
    {
        ["Hosting:Profile"] = "Server",
        ["Security:Bind"] = "loopback",
        ["Storage:Provider"] = "Postgres",
        ["ConnectionStrings:Postgres"] = db.ConnectionString,
        ["Vault:Address"] = standIns,
        ["Vault:Token"] = "test-root-token",
        ["Vault:RequireHttps"] = "false",
        ["Workers:RunInProcess"] = "true",
        ["Messaging:Transport"] = "inprocess",
        ["DistributedLocks:Driver"] = "inprocess",
        ["RateLimiting:Driver"] = "inprocess",
        ["Vectors:Driver"] = "sqlite",
        ["ConnectionStrings:Sqlite"] = $"Data Source={Path.Combine(home, "vectors.db")}",
        ["GFS3:Endpoint"] = new Uri(standIns).Authority,
        ["GFS3:UseSSL"] = "false",
    };

    /// <summary>The Server profile signing in with the Keycloak stand-in's realm valravan.</summary>
    private static Dictionary<string, string?> KeycloakSettings(string home, string standIns, HostDatabase db)
    {
        var settings = ServerSettings(home, standIns, db);
        settings["Identity:Provider"] = "keycloak";
        settings["Keycloak:Authority"] = $"{standIns}/keycloak/realms/valravan";
        settings["Keycloak:Audience"] = "valravan-api";
        settings["Keycloak:AllowHttpMetadata"] = "true";
        settings["Keycloak:AdminUser"] = "admin";
        settings["Keycloak:AdminPassword"] = "admin";
        return settings;
    }

    /// <summary>Creates user alice (tenant acme) through the stand-in's admin API and signs her in.</summary>
    private static async Task<string> KeycloakUserTokenAsync(string standIns)
    {
        using var http = new HttpClient { BaseAddress = new Uri(standIns) };
        // TokenAsync uses the OAuth password grant against a realm's token endpoint and returns
        // the access_token. Any non-success status fails the test.
        async Task<string> TokenAsync(string realm, string client, string user, string password)
        {
            using var response = await http.PostAsync($"/keycloak/realms/{realm}/protocol/openid-connect/token",
                new FormUrlEncodedContent(new Dictionary<string, string>
                {
                    ["grant_type"] = "password", ["client_id"] = client, ["username"] = user, ["password"] = password,
                }));
            response.EnsureSuccessStatusCode();
            return (await response.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("access_token").GetString()!;
        }

        // The tenant_id attribute acme is the tenant the tampering test rewrites and the heartbeat
        // targets. Alice gets both the user and the admin realm roles.
        using var create = new HttpRequestMessage(HttpMethod.Post, "/keycloak/admin/realms/valravan/users")
        {
            Content = JsonContent.Create(new
            {
                username = "alice", email = "alice@example.org", enabled = true,
                attributes = new { tenant_id = new[] { "acme" } },
                credentials = new[] { new { type = "password", value = "alice-pw" } },
                realmRoles = new[] { "user", "admin" },
            }),
        };
        // The admin call authenticates with an admin-cli token from the master realm.
        create.Headers.Authorization = new AuthenticationHeaderValue("Bearer", await TokenAsync("master", "admin-cli", "admin", "admin"));
        using (var created = await http.SendAsync(create))
            Assert.Equal(HttpStatusCode.Created, created.StatusCode);
        // Alice's token is issued by the valravan realm to the valravan-web client.
        return await TokenAsync("valravan", "valravan-web", "alice", "alice-pw");
    }
}
