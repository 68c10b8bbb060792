/*
 * Integration tests that run the real host with its built-in plugins plus one signed third-party
 * Lua plugin, and check that plugin state shows up in the REST API, the admin page, the MCP tools,
 * the plugin_health tool and the host log. One fixture per class writes the script, a signed
 * manifest and an operator approval into a temporary home, then starts the host so that it trusts
 * the signing key and requires signatures. All tests in the first class share that host, so a test
 * that disables echo or edits its script restores both in a finally block. PluginOnOffTests starts
 * two hosts in turn on one home and a dedicated Redis database, to check that the on/off state
 * outlives a restart.
 */
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using ValraVan.Plugin.Abstractions.Manifest;
using ValraVan.Plugin.Host.Manifest;
using ValraVan.Plugin.Host.Signing;
using ValraVan.Tests.Api;

namespace ValraVan.Tests.Plugins.Host;

/// <summary>
/// The plugins in the running host: the built-in plugins join it at start with the operation
/// categories their manifests declare, those reach the action catalog, the system workflows and the
/// MCP tools, and a signed third-party plugin in the folder Plugins:PluginsDirectory names is loaded.
/// </summary>
public sealed class RunningPluginHostTests(RunningPluginHostTests.Fixture fixture) : IClassFixture<RunningPluginHostTests.Fixture>
{
    /// <summary>
    /// Every test in this class talks to the same host instance, so any plugin state a test changes
    /// leaks into the others unless it is put back.
    /// </summary>
    private readonly RunningHost _host = fixture.Host;

    [Fact]
    public async Task Plugins_list_the_built_in_and_the_signed_third_party_plugins_with_their_operation_categories()
    {
        var plugins = await _host.Http.GetFromJsonAsync<JsonElement>("/api/plugins");
        var categories = plugins.EnumerateArray().ToDictionary(p => p.GetProperty("name").GetString()!,
            p => p.GetProperty("operationCategories").EnumerateArray().Select(c => c.GetString()).ToList());

        // Superset checks let more plugins be installed without failing; echo is the plugin the
        // fixture writes and signs.
        Assert.Superset(new HashSet<string> { "sql-explorer", "github", "linear", "telegram", "human-in-loop", "echo" },
            categories.Keys.ToHashSet());
        Assert.Superset(new HashSet<string?> { "issue:comment", "issue:add_labels", "issue:set_state", "pr:set_state" },
            categories["github"].ToHashSet());
        Assert.Contains("db:query", categories["sql-explorer"]);
        // Equality holds for echo because the fixture's manifest declares exactly this one
        // category.
        Assert.Equal(["echo:say"], categories["echo"]);

        using var detail = await _host.Http.GetAsync("/api/plugins/github");
        Assert.Equal(HttpStatusCode.OK, detail.StatusCode);
        var page = await _host.Http.GetStringAsync("/admin/plugins");
        // The count on the admin page must match the number of entries the API returned, so the
        // page and the API have to agree.
        Assert.Contains($"{categories.Count} installed", page);
    }

    [Fact]
    public async Task System_workflow_github_effects_resolve_against_the_installed_plugin()
    {
        // Waiting for the github-pr line first means the log is only inspected once publishing has
        // got at least that far.
        await _host.WaitForLogAsync("System workflow github-pr published");

        Assert.Contains("System workflow github-issue published", _host.Log);
        Assert.DoesNotContain("plugin 'github' is not installed", _host.Log);
    }

    [Fact]
    public async Task Plugin_operations_are_mcp_tools_and_plugin_health_reports_every_plugin()
    {
        var tools = (await _host.McpAsync("tools/list")).GetProperty("tools").EnumerateArray()
            .Select(t => t.GetProperty("name").GetString()).ToHashSet();
        // Each tool name joins the plugin name and its category, with underscores for the colon:
        // echo plus echo:say gives echo_echo_say.
        Assert.Superset(new HashSet<string?> { "github_issue_add_labels", "sql-explorer_db_query", "telegram_channel_status", "echo_echo_say" }, tools);

        var health = await _host.CallToolAsync("plugin_health");
        var names = health.GetProperty("plugins").EnumerateArray().Select(p => p.GetProperty("name").GetString()).ToHashSet();
        Assert.Superset(new HashSet<string?> { "sql-explorer", "github", "linear", "telegram", "human-in-loop", "echo" }, names);
    }

    [Fact]
    public async Task The_third_party_plugin_turned_off_and_on_has_its_tools_again_unless_its_script_changed_meanwhile()
    {
        // Yields the echo tool's name while it is listed and null otherwise; the disable wait
        // below inverts this, mapping absence to an empty string.
        async Task<string?> Tool() => (await _host.McpAsync("tools/list")).GetProperty("tools").EnumerateArray()
            .Select(t => t.GetProperty("name").GetString()).FirstOrDefault(n => n == "echo_echo_say");
        async Task<HttpStatusCode> Turn(string onOff)
        {
            using var response = await _host.Http.PostAsync($"/api/plugins/echo/{onOff}", null);
            return response.StatusCode;
        }
        // The untouched script is kept so that finally can write it back and re-enable echo for
        // the other tests on the shared host.
        var original = await File.ReadAllTextAsync(fixture.Script);
        try
        {
            Assert.Equal(HttpStatusCode.OK, await Turn("disable"));
            await _host.UntilAsync("the tool to go", async () => await Tool() is null ? "" : null);
            Assert.Equal(HttpStatusCode.OK, await Turn("enable"));
            await _host.UntilAsync("the tool to come back", Tool);

            Assert.Equal(HttpStatusCode.OK, await Turn("disable"));
            // Editing the script after signing makes its SHA-256 differ from the hash in the
            // manifest, so enabling is refused with 404 and the host logs a hash mismatch.
            await File.WriteAllTextAsync(fixture.Script, original.Replace("success = true", "success = false"));
            Assert.Equal(HttpStatusCode.NotFound, await Turn("enable"));
            Assert.Contains("Plugin echo: hash mismatch", _host.Log);
        }
        finally
        {
            await File.WriteAllTextAsync(fixture.Script, original);
            await Turn("enable");
        }
    }

    [Fact]
    public async Task OAuth_start_for_an_unknown_provider_is_a_bad_request()
    {
        // The plugin name is real, so only the provider is unknown, and the error body is expected
        // to name that provider.
        using var response = await _host.Http.GetAsync("/api/plugins/oauth/start?provider=nowhere&pluginName=github");

        Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
        Assert.Contains("nowhere", await response.Content.ReadAsStringAsync());
    }

    /// <summary>
    /// A host whose plugins folder holds one tiny Lua plugin, signed by a publisher key the host
    /// trusts (signature required) and approved by the operator in the approval file under the
    /// host's home directory.
    /// </summary>
    public sealed class Fixture : IAsyncLifetime
    {
        /// <summary>
        /// A fresh temporary root serves both as HOME for the host and as the parent of the plugins
        /// folder, and it is deleted on dispose.
        /// </summary>
        private readonly string _root = Directory.CreateTempSubdirectory("vv-running-plugins-").FullName;

        public RunningHost Host { get; private set; } = null!;

        public string Script => Path.Combine(_root, "plugins", "echo", "echo.plugin.lua");

        public async Task InitializeAsync()
        {
            // The P-256 key pair is new on each run: its private half signs the manifest and its
            // public half is handed to the host as the trusted key "publisher".
            using var publisher = ECDsa.Create(ECCurve.NamedCurves.nistP256);
            var dir = Directory.CreateDirectory(Path.Combine(_root, "plugins", "echo")).FullName;
            var script = Script;
            await File.WriteAllTextAsync(script, """
                return { name = "echo", version = "1.0.0", operations = { "execute" },
                  execute = function(op, ctx, params) return { success = true } end }
                """);
            // The hash is taken from the script file after it has been written, so any later edit
            // to that file breaks the match.
            var manifest = new PluginManifest
            {
                Name = "echo", Version = "1.0.0", Type = "scripted", Entrypoint = "echo.plugin.lua",
                TrustLevel = TrustLevel.Standard, OperationCategories = ["echo:say"],
                Hash = new ManifestHash { Algorithm = "sha256", Value = HashVerifier.ComputeHash(script) },
            };
            // The signature is added last because the canonical payload is built from the finished
            // manifest; it is an SHA-256 ECDSA signature in fixed-length r‖s form, base64-encoded.
            manifest = manifest with
            {
                Signature = Convert.ToBase64String(publisher.SignData(CanonicalSignaturePayload.Build(manifest),
                    HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation)),
            };
            // Web serializer defaults write camelCase property names into plugin.json.
            await File.WriteAllTextAsync(Path.Combine(dir, "plugin.json"),
                JsonSerializer.Serialize(manifest, new JsonSerializerOptions(JsonSerializerDefaults.Web)));
            // The approval repeats the manifest's name, version, trust level and hash, the hash
            // prefixed with "sha256:", and is stored under .valravan in the root that becomes
            // HOME.
            await new FilePluginApprovalStore(Path.Combine(_root, ".valravan", "plugin-approvals.json")).ApproveAsync(new PluginApproval
            {
                Name = "echo", Version = "1.0.0", Hash = "sha256:" + manifest.Hash.Value,
                TrustLevel = TrustLevel.Standard, ApprovedBy = "operator", ApprovedAt = DateTime.UtcNow,
            });

            // With RequireSignature set, echo can load only because its public key appears among
            // the trusted keys.
            Host = await RunningHost.StartAsync(new Dictionary<string, string?>
            {
                ["HOME"] = _root,
                ["Plugins:PluginsDirectory"] = Path.Combine(_root, "plugins"),
                ["Plugins:Signing:RequireSignature"] = "true",
                ["Plugins:Signing:TrustedKeys:0:KeyId"] = "publisher",
                ["Plugins:Signing:TrustedKeys:0:PublicKeyPem"] = publisher.ExportSubjectPublicKeyInfoPem(),
            });
        }

        public async Task DisposeAsync()
        {
            await Host.DisposeAsync();
            // The recursive delete removes the script, the manifest and the approval file along
            // with the root.
            Directory.Delete(_root, recursive: true);
        }
    }
}

/// <summary>Turning a plugin off and on through the API, across a restart on the same home.</summary>
public sealed class PluginOnOffTests
{
    [Fact]
    public async Task A_disabled_plugin_stays_disabled_after_a_restart_and_enabling_brings_it_back()
    {
        // The on/off state lives in Redis under a fixed key; a database of its own keeps other hosts
        // out of it, and enabling first undoes what an aborted earlier run may have left there.
        var settings = new Dictionary<string, string?> { ["ConnectionStrings:Redis"] = HostRedis.On(HostRedis.PluginOnOff) };
        // Both hosts share this home directory, so the second one starts from whatever the first
        // one left there.
        var home = Directory.CreateTempSubdirectory("valravan-host-").FullName;
        var first = await RunningHost.StartAsync(home, settings);
        try
        {
            (await first.Http.PostAsync("/api/plugins/telegram/enable", null)).EnsureSuccessStatusCode();
            Assert.True(await IsEnabledAsync(first, "telegram"));
            (await first.Http.PostAsync("/api/plugins/telegram/disable", null)).EnsureSuccessStatusCode();
        }
        finally
        {
            // The first host is stopped in finally so that it never runs alongside the second one
            // on the same home and Redis database.
            await first.StopAsync();
        }

        await using var host = await RunningHost.StartAsync(home, settings);
        // After the restart telegram is still listed, but as disabled, and its detail endpoint
        // answers 404.
        Assert.False(await IsEnabledAsync(host, "telegram"));
        using (var gone = await host.Http.GetAsync("/api/plugins/telegram"))
            Assert.Equal(HttpStatusCode.NotFound, gone.StatusCode);

        (await host.Http.PostAsync("/api/plugins/telegram/enable", null)).EnsureSuccessStatusCode();
        Assert.True(await IsEnabledAsync(host, "telegram"));
        using var back = await host.Http.GetAsync("/api/plugins/telegram");
        Assert.Equal(HttpStatusCode.OK, back.StatusCode);
    }

    /// <summary>
    /// Single throws if the name is missing or listed more than once, so the plugin must appear
    /// exactly once.
    /// </summary>
    private static async Task<bool> IsEnabledAsync(RunningHost host, string name) =>
        (await host.Http.GetFromJsonAsync<JsonElement>("/api/plugins")).EnumerateArray()
            .Single(p => p.GetProperty("name").GetString() == name).GetProperty("isEnabled").GetBoolean();
}
