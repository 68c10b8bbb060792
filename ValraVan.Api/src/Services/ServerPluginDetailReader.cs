/*
 * Resolves a plugin by key and assembles a UiPluginDetail for the UI from the plugin's manifest,
 * stored credentials, configuration values, effective consent rules, redaction rules and driver
 * registrations. GetDetailAsync resolves the caller scope first, because both the credential read
 * and the consent lookup depend on it. It then reads each source in turn. The credential,
 * config-service and consent reads catch exceptions, so a failure leaves only that section empty.
 * MapConsentLevel converts host consent levels into UI levels.
 */
using ValraVan.Redaction.Abstractions;
using ValraVan.Plugin.Abstractions;
using ValraVan.Plugin.Abstractions.Consent;
using ValraVan.Plugin.Abstractions.Manifest;
using ValraVan.Plugin.Abstractions.Operations;
using ValraVan.Plugin.Host;
using ValraVan.Plugin.Host.Manifest;
using ValraVan.UI.Abstractions;
using ValraVan.UI.Abstractions.Models;
using ValraVan.UI.Abstractions.Services;
using ValraVan.Application.Abstractions.Actions;

namespace ValraVan.Api.Services;

/// <summary>
/// Builds the full plugin-details read shape (category-pivoted consent,
/// redaction, config, credentials) from the server registries, so the
/// Server details page renders identically to the local one.
///
/// Every source read degrades to empty rather than failing the page.
/// </summary>
public sealed class ServerPluginDetailReader : IUiPluginDetailReader
{
    private readonly IPluginRegistry _pluginRegistry;
    private readonly IPluginLoader _pluginLoader;
    private readonly IPluginOperationRegistry _operationRegistry;
    private readonly IActionCatalog _catalog;
    private readonly IRedactionRegistry _redactionRegistry;
    private readonly IPluginConfigurationService _configService;
    private readonly IConsentStore _consentStore;
    private readonly IConsentRuleMerger _consentMerger;
    private readonly IUserCredentialResolver _credentialResolver;
    private readonly IAppConfiguration _appConfig;
    private readonly PluginDetailScopeResolver _scope;
    /// <summary>
    /// When no driver registry is injected, the Capabilities list in the result stays null.
    /// </summary>
    private readonly DriverServiceRegistry? _driverRegistry;   // optional

    public ServerPluginDetailReader(
        IPluginRegistry pluginRegistry,
        IPluginLoader pluginLoader,
        IPluginOperationRegistry operationRegistry,
        IActionCatalog catalog,
        IRedactionRegistry redactionRegistry,
        IPluginConfigurationService configService,
        IConsentStore consentStore,
        IConsentRuleMerger consentMerger,
        IUserCredentialResolver credentialResolver,
        IAppConfiguration appConfig,
        PluginDetailScopeResolver scope,
        DriverServiceRegistry? driverRegistry = null)
    {
        _pluginRegistry = pluginRegistry;
        _pluginLoader = pluginLoader;
        _operationRegistry = operationRegistry;
        _catalog = catalog;
        _redactionRegistry = redactionRegistry;
        _configService = configService;
        _consentStore = consentStore;
        _consentMerger = consentMerger;
        _credentialResolver = credentialResolver;
        _appConfig = appConfig;
        _scope = scope;
        _driverRegistry = driverRegistry;
    }

    public async Task<UiPluginDetail?> GetDetailAsync(string pluginKey, CancellationToken ct = default)
    {
        // The scope may be null. A null scope skips the credential read, selects the unscoped
        // consent overload, and is passed unchanged to the config service.
        var scope = await _scope.ResolveAsync();
        // Operation-catalog keys take precedence over the plugin registry.
        var plugin = _operationRegistry.ResolveByKey(pluginKey) ?? _pluginRegistry.GetPlugin(pluginKey);
        if (plugin is null) return null;

        // The manifest is looked up by the resolved plugin's Name, not by the requested key. If it
        // is null, the credential, config and taxonomy sections stay empty or null.
        var mf = _pluginLoader.GetManifest(plugin.Name);
        // An empty category list skips the consent lookup and is returned as null in
        // OperationCategories.
        var categories = CatalogPluginOps.CategoriesFor(_catalog, plugin.Name);

        var stored = new Dictionary<string, string>();
        bool hasCreds = false;
        if (mf?.CredentialFields is { Count: > 0 } && scope is not null)
        {
            try
            {
                // Credentials are keyed by the requested pluginKey, whereas the manifest and
                // categories are looked up by plugin.Name.
                var flat = await _credentialResolver.GetAsync<Dictionary<string, object?>>(scope, pluginKey, ct);
                if (flat is not null)
                {
                    foreach (var f in mf.CredentialFields!)
                    {
                        // Only fields declared in the manifest with a non-null stored value are
                        // copied. A password-type field such as apiKey is emitted as an empty
                        // string, so its key shows the field is set but the stored value is never
                        // returned.
                        if (flat.TryGetValue(f.Key, out var v) && v is not null)
                            stored[f.Key] = f.Type == "password" ? "" : v.ToString() ?? "";
                    }
                    // This is set whenever the resolver returns a dictionary, even if none of the
                    // declared fields matched an entry in it.
                    hasCreds = true;
                }
            }
            catch { /* render empty */ }
        }

        var configValues = new Dictionary<string, string>();
        if (mf?.RequiredConfig is { Count: > 0 } req)
        {
            foreach (var entry in req)
            {
                // Precedence is the scoped config service, then app configuration, then the
                // manifest default. For example, if the service throws and app config has nothing,
                // a Default of 30 yields 30. Keys with no value from any source are left out.
                string? v = null;
                try { v = await _configService.GetAsync(pluginKey, entry.Key, scope); } catch { /* fall through */ }
                v ??= _appConfig.GetValue(entry.Key);
                v ??= entry.Default;
                if (v is not null) configValues[entry.Key] = v;
            }
        }

        var consent = new Dictionary<string, UiConsentLevel>();
        var expiration = new Dictionary<string, DateTime?>();
        if (categories.Count > 0)
        {
            try
            {
                // With a scope, rules are merged for that user and tenant. Without one, the
                // plugin-wide overload is used.
                var rules = scope is not null
                    ? await _consentMerger.GetEffectiveRulesAsync(pluginKey, scope.UserId, scope.TenantId, ct)
                    : await _consentMerger.GetEffectiveRulesAsync(pluginKey, ct);
                foreach (var r in rules)
                {
                    // The category key is OperationString, falling back to Capability. Rules with
                    // neither are skipped. A later rule with the same key overwrites an earlier
                    // one in both dictionaries.
                    var cat = r.OperationString ?? r.Capability;
                    if (cat is null) continue;
                    consent[cat] = MapConsentLevel(r.Level);
                    expiration[cat] = r.ExpiresAt;
                }
            }
            catch { /* no prior grants */ }
        }

        // Only RedactionKind.Must stays Must. Every other kind is shown as Can.
        var redaction = _redactionRegistry.GetRulesForPlugin(pluginKey)
            .Select(r => new UiPluginRedactionRule(r.PropertyPath,
                r.Kind == RedactionKind.Must ? UiRedactionKind.Must : UiRedactionKind.Can,
                r.Category)).ToList();

        // A missing or empty taxonomy gives null rather than an empty list.
        List<UiPluginTaxonomyRow>? taxonomyRows = mf?.Taxonomy is { Count: > 0 }
            ? mf.Taxonomy.Select(kvp => new UiPluginTaxonomyRow(kvp.Key, kvp.Value)).ToList()
            : null;

        // Driver capabilities registered for this plugin in the server
        // registry; services outside the allowed map show their raw name.
        List<string>? dbDriverRoles = null;
        if (_driverRegistry is not null)
        {
            // Registrations are matched to the plugin by name, ignoring case. Known service names
            // are translated to a capability; unknown ones keep their raw name. For example,
            // entries Foo and foo with no mapping collapse to a single Foo, and the list is then
            // sorted ordinally.
            var driverCapabilities = _driverRegistry.ListAll()
                .Where(r => string.Equals(r.PluginName, plugin.Name, StringComparison.OrdinalIgnoreCase))
                .Select(r => AllowedDriverServices.ServiceTypes.TryGetValue(r.ServiceName, out var serviceType)
                    ? DriverServiceCapabilityMap.GetCapability(serviceType)
                    : r.ServiceName)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(c => c, StringComparer.Ordinal)
                .ToList();
            // If no registrations match, Capabilities stays null instead of an empty list.
            if (driverCapabilities.Count > 0) dbDriverRoles = driverCapabilities;
        }

        // RequiredConfig and CredentialFields are null when the manifest or its list is null. The
        // value and consent dictionaries are always non-null, even when empty.
        return new UiPluginDetail
        {
            Name = plugin.Name,
            Version = plugin.Version,
            Type = plugin.Type.ToString(),
            RequiredConfig = mf?.RequiredConfig?
                .Select(e => new UiPluginConfigEntry(e.Key, e.Description, e.Type, e.Default, e.Required)).ToList(),
            CredentialFields = mf?.CredentialFields?
                .Select(f => new UiPluginCredentialField(f.Key, f.Label, f.Description, f.Type, f.Required)).ToList(),
            TaxonomyRows = taxonomyRows,
            Capabilities = dbDriverRoles,
            OperationCategories = categories.Count > 0 ? categories : null,
            RedactionRules = redaction,
            ConfigValues = configValues,
            OperationConsent = consent,
            OperationExpiration = expiration,
            CredentialValues = stored,
            HasExistingCredentials = hasCreds,
        };
    }

    /// <summary>
    /// Any level not listed here falls back to Ask.
    /// </summary>
    private static UiConsentLevel MapConsentLevel(ConsentLevel level) => level switch
    {
        ConsentLevel.Allow => UiConsentLevel.Allow,
        ConsentLevel.AllowOtp => UiConsentLevel.AllowOtp,
        ConsentLevel.Ask => UiConsentLevel.Ask,
        ConsentLevel.Block => UiConsentLevel.Block,
        _ => UiConsentLevel.Ask,
    };
}
