/*
 * Builds the plugin host the way AddPluginHost registers it, over temporary files for consent,
 * approvals and plugin folders, and checks the gates a plugin must pass before it runs. Helpers
 * write plugin.json files whose hash comes from the entry file and whose signature comes from the
 * test's own P-256 key, which BuildHost registers as trusted. Approve records an operator approval
 * for a manifest's exact hash. Discovery tests count what DiscoverPluginsAsync loads, dispatch
 * tests call IPluginHost.ExecuteAsync with and without a consent token, and the sandbox tests load
 * Lua scripts directly with an instruction limit.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using ValraVan.Plugin.Abstractions;
using ValraVan.Plugin.Abstractions.Consent;
using ValraVan.Plugin.Abstractions.Manifest;
using ValraVan.Plugin.Host;
using ValraVan.Plugin.Host.Consent;
using ValraVan.Plugin.Host.Manifest;
using ValraVan.Plugin.Host.Scripted;
using ValraVan.Plugin.Host.Signing;
using ValraVan.Redaction.Abstractions;

namespace ValraVan.Tests.Plugins.Host;

/// <summary>
/// 048's plugin host as the API wires it (AddPluginHost): manifest discovery with the hash,
/// signature and approval gates, consent on dispatch, and the Lua sandbox.
/// </summary>
public sealed class PluginHostTests : IDisposable
{
    /// <summary>
    /// Web defaults write plugin.json with camel-case property names.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// A new temporary folder for each test instance holds the plugins, consent.json and
    /// approvals.json; Dispose removes it.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("vv-plugin-host-").FullName;
    /// <summary>
    /// The publisher key. BuildHost trusts its public half, and Sign uses its private half to sign
    /// manifests.
    /// </summary>
    private readonly ECDsa _publisherKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);

    public void Dispose()
    {
        _publisherKey.Dispose();
        Directory.Delete(_root, recursive: true);
    }

    [Theory]
    [InlineData("signed", true)]
    [InlineData("tampered", false)]
    [InlineData("unsigned", false)]
    public async Task Native_plugin_loads_from_its_manifest_only_with_a_trusted_signature(string variant, bool loads)
    {
        var dir = Directory.CreateDirectory(Path.Combine(_root, "plugins", "linear")).FullName;
        var dll = Path.Combine(dir, "ValraVan.Plugin.Linear.dll");
        // A copy of the built plugin assembly, so the tampered case can append to it without
        // touching the test output.
        File.Copy(Path.Combine(AppContext.BaseDirectory, "ValraVan.Plugin.Linear.dll"), dll);

        var manifest = Manifest("linear", "0.1.0", "native", "ValraVan.Plugin.Linear.dll", dll) with { Capabilities = ["logging"] };
        // The signature is taken over the untampered manifest, before any Signature value is set.
        var signature = Sign(manifest);
        if (variant == "tampered")
        {
            // The DLL is swapped and the manifest hash updated to match, but nobody can re-sign.
            await File.AppendAllTextAsync(dll, "payload");
            manifest = manifest with { Hash = new ManifestHash { Algorithm = "sha256", Value = HashVerifier.ComputeHash(dll) } };
        }
        manifest = manifest with { Signature = variant == "unsigned" ? null : signature };
        WriteManifest(dir, manifest);

        await using var sp = BuildHost(requireSignature: true);
        // Approval uses the final manifest, hash included, so every variant passes the approval
        // gate and the signature alone decides the outcome.
        await Approve(sp, manifest);
        var loader = sp.GetRequiredService<IPluginLoader>();

        // DiscoverPluginsAsync returns how many plugins it loaded: 1 for the signed copy and 0 for
        // the tampered and unsigned variants.
        Assert.Equal(loads ? 1 : 0, await loader.DiscoverPluginsAsync(Path.Combine(_root, "plugins")));
        Assert.Equal(loads, loader.HasPlugin("linear"));
        if (loads) Assert.Equal("0.1.0", loader.GetPlugin("linear")!.Version);
    }

    [Fact]
    public async Task Unapproved_plugin_is_not_loaded()
    {
        // Signatures are not required here, so approval is the only gate in play.
        var manifest = WriteLuaPlugin("echo", consent: "allow");
        await using var sp = BuildHost(requireSignature: false);

        // Discovery loads nothing before approval and loads the plugin afterwards on the same
        // provider, so an approval written after the host is built still counts.
        Assert.Equal(0, await sp.GetRequiredService<IPluginLoader>().DiscoverPluginsAsync(Path.Combine(_root, "plugins")));
        await Approve(sp, manifest);
        Assert.Equal(1, await sp.GetRequiredService<IPluginLoader>().DiscoverPluginsAsync(Path.Combine(_root, "plugins")));
    }

    /// <summary>
    /// allow runs without a token and deny refuses even with one. ask refuses without a token and
    /// runs with one.
    /// </summary>
    [Theory]
    [InlineData("allow", false, null)]
    [InlineData("deny", false, "CONSENT_DENIED")]
    [InlineData("ask", false, "CONSENT_REQUIRED")]
    [InlineData("ask", true, null)]
    [InlineData("deny", true, "CONSENT_DENIED")]
    public async Task Dispatch_runs_the_plugin_only_when_consent_allows(string consent, bool withToken, string? expectedError)
    {
        var manifest = WriteLuaPlugin("echo", consent);
        await using var sp = BuildHost(requireSignature: false);
        await Approve(sp, manifest);
        await sp.GetRequiredService<IPluginLoader>().DiscoverPluginsAsync(Path.Combine(_root, "plugins"));

        // A token minted for this user and operation (as the consent dialog does) answers "ask".
        var token = withToken
            ? sp.GetRequiredService<IConsentEngine>().CreateSignedToken("user-approved", "u1", "echo", "echo:say", "c1")
            : null;
        // Context user u1 matches the token's user, and echo:say matches its operation. The script
        // answers with the text and the user id joined by a space, giving hi u1.
        var result = await sp.GetRequiredService<IPluginHost>().ExecuteAsync("echo", new PluginRequest
        {
            Operation = PluginOperation.Execute,
            OperationString = "echo:say",
            Parameters = JsonDocument.Parse("""{"text":"hi"}"""),
            Context = ScopeContext.FromAuthenticated("u1", "t1"),
            ConsentToken = token,
        });

        Assert.Equal(expectedError, result.ErrorCode);
        if (expectedError is null)
            Assert.Equal("hi u1", result.Item!.RootElement.GetProperty("echo").GetString());
    }

    /// <summary>
    /// 6 * 7 evaluates to 42 inside the script. Opening a file and running a command both fail as
    /// runtime errors, and the endless loop is stopped by the 100,000 instruction limit.
    /// </summary>
    [Theory]
    [InlineData("return { success = true, item = { n = 6 * 7 } }", null)]
    [InlineData("local f = io.open('/etc/hostname') return { success = true }", "LUA_RUNTIME_ERROR")]
    [InlineData("os.execute('true') return { success = true }", "LUA_RUNTIME_ERROR")]
    [InlineData("while true do end", "EXECUTION_INSTRUCTION_LIMIT")]
    public async Task Lua_sandbox_runs_plain_scripts_and_stops_escapes_and_runaways(string body, string? expectedError)
    {
        var path = Path.Combine(_root, "probe.plugin.lua");
        await File.WriteAllTextAsync(path, $$"""
            return { name = "probe", version = "1.0.0", operations = { "execute" },
              execute = function(op, ctx, params) {{body}} end }
            """);
        // Loaded straight from the script with no manifest, approval or consent, so only the
        // sandbox is under test.
        using var plugin = await LuaPlugin.LoadAsync(path, new LuaSandboxOptions { MaxInstructions = 100_000 }, NullLogger.Instance);

        var result = await plugin.ExecuteAsync(new PluginRequest { Operation = PluginOperation.Execute });

        Assert.Equal(expectedError, result.ErrorCode);
        if (expectedError is null) Assert.Equal(42, result.Item!.RootElement.GetProperty("n").GetInt32());
    }

    [Fact]
    public async Task Lua_array_filled_out_of_order_comes_back_in_index_order()
    {
        var path = Path.Combine(_root, "probe.plugin.lua");
        // The table is filled at index 2 before index 1.
        await File.WriteAllTextAsync(path, """
            return { name = "probe", version = "1.0.0", operations = { "execute" },
              execute = function(op, ctx, params)
                local steps = {}
                steps[2] = "second"
                steps[1] = "first"
                return { success = true, item = { steps = steps } }
              end }
            """);
        using var plugin = await LuaPlugin.LoadAsync(path, new LuaSandboxOptions { MaxInstructions = 100_000 }, NullLogger.Instance);

        var result = await plugin.ExecuteAsync(new PluginRequest { Operation = PluginOperation.Execute });

        // The JSON array follows index order, not insertion order.
        Assert.Equal(["first", "second"], result.Item!.RootElement.GetProperty("steps").EnumerateArray().Select(s => s.GetString()));
    }

    private ServiceProvider BuildHost(bool requireSignature)
    {
        // Each call builds a separate provider, but consent and approvals live in files under
        // _root.
        var services = new ServiceCollection().AddLogging();
        services.AddSingleton<IConfiguration>(new ConfigurationBuilder().Build());
        services.AddSingleton<IConsentStore>(new FileConsentStore(Path.Combine(_root, "consent.json")));
        services.AddPluginHost();
        // The API adds redaction next (AddPluginRedaction, not built yet); no rules are declared here.
        services.AddSingleton<IRedactionRegistry, NoRedactionRules>();
        services.AddSingleton<IJsonRedactor, NoRedactionRules>();
        services.AddSingleton<IPluginApprovalStore>(new FilePluginApprovalStore(Path.Combine(_root, "approvals.json")));
        services.Configure<PluginSigningOptions>(o =>
        {
            // requireSignature sets whether a manifest must carry a valid signature. The trusted
            // key list holds only the publisher key, under id test.
            o.RequireSignature = requireSignature;
            o.TrustedKeys.Add(new TrustedPublicKey { KeyId = "test", PublicKeyPem = _publisherKey.ExportSubjectPublicKeyInfoPem() });
        });
        return services.BuildServiceProvider();
    }

    /// <summary>The operator's approval of exactly this build (hash, trust level, capabilities).</summary>
    private static Task Approve(IServiceProvider sp, PluginManifest manifest) =>
        sp.GetRequiredService<IPluginApprovalStore>().ApproveAsync(new PluginApproval
        {
            Name = manifest.Name,
            Version = manifest.Version,
            Hash = "sha256:" + manifest.Hash.Value,
            TrustLevel = manifest.TrustLevel,
            Capabilities = manifest.Capabilities,
            ApprovedBy = "test",
            ApprovedAt = DateTime.UtcNow,
        });

    /// <summary>
    /// Writes an echo script and its manifest under plugins/name. The script joins params.text and
    /// ctx.userId with a space, and the manifest declares one operation category, echo:say, with
    /// the given consent level.
    /// </summary>
    private PluginManifest WriteLuaPlugin(string name, string consent)
    {
        var dir = Directory.CreateDirectory(Path.Combine(_root, "plugins", name)).FullName;
        var script = Path.Combine(dir, name + ".plugin.lua");
        File.WriteAllText(script, $$"""
            return { name = "{{name}}", version = "1.0.0", operations = { "execute" },
              execute = function(op, ctx, params)
                return { success = true, item = { echo = params.text .. " " .. ctx.userId } }
              end }
            """);
        // The manifest hash is taken from the script written just above, so Manifest must run
        // after that file exists.
        var manifest = Manifest(name, "1.0.0", "scripted", name + ".plugin.lua", script) with
        {
            OperationCategories = ["echo:say"],
            OperationCategoryDefs = [new OperationCategoryDef { Key = "echo:say", Consent = consent }],
        };
        WriteManifest(dir, manifest);
        return manifest;
    }

    /// <summary>
    /// Uses standard trust and a sha256 hash of the file as it is at this call. Any later change to
    /// the file needs a new hash.
    /// </summary>
    private static PluginManifest Manifest(string name, string version, string type, string entrypoint, string file) => new()
    {
        Name = name,
        Version = version,
        Type = type,
        Entrypoint = entrypoint,
        TrustLevel = TrustLevel.Standard,
        Hash = new ManifestHash { Algorithm = "sha256", Value = HashVerifier.ComputeHash(file) },
    };

    /// <summary>The publisher's side: ECDSA P-256 over the canonical payload, raw r||s, base64.</summary>
    private string Sign(PluginManifest manifest) => Convert.ToBase64String(_publisherKey.SignData(
        CanonicalSignaturePayload.Build(manifest), HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation));

    /// <summary>
    /// Overwrites any earlier plugin.json in the plugin's folder.
    /// </summary>
    private static void WriteManifest(string dir, PluginManifest manifest) =>
        File.WriteAllText(Path.Combine(dir, "plugin.json"), JsonSerializer.Serialize(manifest, Json));
}

/// <summary>Stand-in for the API's redaction services: a registry with no rules.</summary>
internal sealed class NoRedactionRules : IRedactionRegistry, IJsonRedactor
{
    public void RegisterPattern(string pluginKey, RedactionPattern pattern) { }
    public void RegisterProperty(string pluginKey, string jsonPropertyPath, RedactionKind kind, string category) { }
    public IReadOnlyList<RedactionPattern> GetPatterns(string category) => [];
    public IReadOnlyList<RedactionRule> GetRulesForPlugin(string pluginKey) => [];
    public void ClearPlugin(string pluginKey) { }
    /// <summary>
    /// Returns the input unchanged, so plugin results reach the tests unredacted.
    /// </summary>
    public JsonDocument Redact(JsonDocument input, string pluginKey, IReadOnlyList<RedactionRule> rules) => input;
}
