/*
 * Saves plugin settings from the settings UI: configuration values at user, tenant or system
 * scope, credential fields merged over stored ones, and per-operation consent rules. Each method
 * first resolves the caller's scope and returns null on success or a user-facing error string,
 * catching most failures rather than throwing. Credential saves are checked against the plugin
 * manifest before anything is written, with already-stored fields counting as present. A consent
 * save stores the rule, then writes an audit entry and an optional rule event whose failures never
 * change the result.
 */
using ValraVan.Application.Audit;
using ValraVan.Plugin.Abstractions;
using ValraVan.Plugin.Abstractions.Consent;
using ValraVan.Plugin.Abstractions.Manifest;
using ValraVan.Plugin.Host;
using ValraVan.UI.Abstractions;
using ValraVan.UI.Abstractions.Models;
using ValraVan.UI.Abstractions.Services;

namespace ValraVan.Api.Services;

/// <summary>Server-side settings persistence. Hydrated from the framework's config + credential stores.</summary>
public sealed class ServerPluginSettingsWriter : IUiPluginSettingsWriter
{
    /// <summary>
    /// Writes configuration values per plugin key, with a null scope meaning system-wide.
    /// </summary>
    private readonly IPluginConfigurationService _configService;
    private readonly IConsentStore _consentStore;
    private readonly IUserCredentialResolver _credentialResolver;
    private readonly ValraVan.Application.Plugins.Services.IPluginCredentialValidator _credValidator;
    private readonly IPluginLoader _pluginLoader;
    private readonly IIdentityContext _identity;
    /// <summary>
    /// Resolves the caller's scope; a null result is treated as not signed in by every public
    /// method here.
    /// </summary>
    private readonly PluginDetailScopeResolver _scope;
    private readonly IAuditLogger _audit;
    /// <summary>
    /// Optional; when null, consent changes are stored and audited but no rule event is posted.
    /// </summary>
    private readonly IConsentRuleEventSink? _ruleEvents;

    public ServerPluginSettingsWriter(
        IPluginConfigurationService configService,
        IConsentStore consentStore,
        IUserCredentialResolver credentialResolver,
        ValraVan.Application.Plugins.Services.IPluginCredentialValidator credValidator,
        IPluginLoader pluginLoader,
        IIdentityContext identity,
        PluginDetailScopeResolver scope,
        IAuditLogger audit,
        IConsentRuleEventSink? ruleEvents = null)
    {
        _configService = configService;
        _consentStore = consentStore;
        _credentialResolver = credentialResolver;
        _credValidator = credValidator;
        _pluginLoader = pluginLoader;
        _identity = identity;
        _scope = scope;
        _audit = audit;
        _ruleEvents = ruleEvents;
    }

    public async Task<string?> SaveConfigAsync(
        UiSaveConfigRequest request,
        CancellationToken ct = default)
    {
        ScopeContext? scope = await _scope.ResolveAsync();
        if (scope is null)
            return "Authentication required. Please refresh the page.";

        // Either of the two role names grants admin rights.
        bool isAdmin = _identity.IsInRole("admin") || _identity.IsInRole("ValraVan-admin");
        // Any scope other than "user", including unknown text, needs admin; an admin sending an
        // unknown scope falls through the switch below to user scope, so "foo" is saved for the
        // admin's own user.
        if (request.ConfigScope != "user" && !isAdmin)
            return "Only administrators can save tenant or system configuration.";

        // Pick the right scope override based on what the user wants to configure
        ScopeContext? writeScope = request.ConfigScope switch
        {
            "tenant" => new ScopeContext
            {
                UserId = null,  // tenant-level
                TenantId = scope.TenantId
            },
            "system" => null,  // system-wide, no user or tenant
            _ => scope  // user (default)
        };

        // Values are written one at a time, so if the third of five fails, the first two stay
        // saved and the error text is returned.
        try
        {
            foreach (var kv in request.Values)
            {
                await _configService.SetAsync(
                    request.PluginKey, kv.Key, kv.Value, writeScope);
            }
            // Success → null
            return null;
        }
        catch (Exception ex)
        {
            // The exception message is shown to the user as part of the returned text.
            return $"Failed to save: {ex.Message}";
        }
    }

    public async Task<string?> SaveCredentialsAsync(
        UiSaveCredentialsRequest request,
        CancellationToken ct = default)
    {
        var scope = await _scope.ResolveAsync();
        if (scope is null)
            return "Authentication required. Please refresh the page.";

        // A manifest that cannot be loaded becomes null and is still handed to the validator.
        var manifest = SafeGetManifest(request.PluginKey);

        // Load existing credential data to determine which fields are already set,
        // so previously-set values are preserved.
        var credData = new Dictionary<string, object?>();
        try
        {
            // A read failure is treated the same as having no stored credentials, so nothing is
            // preserved.
            var existing = await _credentialResolver.GetAsync<Dictionary<string, object?>>(
                scope, request.PluginKey, ct);
            if (existing is not null)
            {
                foreach (var kv in existing)
                    credData[kv.Key] = kv.Value;
            }
        }
        catch
        {
            // No existing credentials — first time, nothing to preserve.
        }

        // Stored field names count as already set regardless of letter case during validation.
        var existingKeys = new HashSet<string>(credData.Keys, StringComparer.OrdinalIgnoreCase);
        var input = request.Values.ToDictionary(k => k.Key, k => k.Value);

        // Fields already stored need not be re-entered; each name returned is listed on its own
        // bullet line, for example two missing fields give "Validation failed:" followed by two "
        // • name" lines.
        var missing = _credValidator.Validate(manifest, input, existingKeys);
        if (missing.Count > 0)
        {
            return $"Validation failed:\n  • {string.Join("\n  • ", missing)}";
        }

        try
        {
            // Blank fields are not written, so existing values stay.
            foreach (var kv in request.Values)
            {
                // Null or empty inputs keep the stored value; whitespace-only text is non-empty
                // and overwrites it.
                if (!string.IsNullOrEmpty(kv.Value))
                    credData[kv.Key] = kv.Value;
            }

            // Save all credential fields to the store
            await _credentialResolver.SetAsync(scope, request.PluginKey, credData, ct);
            // The whole merged dictionary, stored fields plus new ones, is written in a single
            // call.
            return null;
        }
        catch (Exception ex)
        {
            return $"Failed to save: {ex.Message}";
        }
    }

    public async Task<string?> SetOperationConsentAsync(
        ValraVan.UI.Abstractions.Models.UiSetOperationConsentRequest request,
        CancellationToken ct = default)
    {
        var scope = await _scope.ResolveAsync();
        // Consent rules are stored per user and tenant, so both ids must be present, not just a
        // resolved scope.
        if (scope is null || string.IsNullOrEmpty(scope.UserId) || string.IsNullOrEmpty(scope.TenantId))
            return "Authentication required. Please refresh the page.";

        // Past-expiry check: a rule whose ExpiresAt is already past would never
        // take effect. Reject it up front with a clear message.
        DateTime? normalisedExpiry = ConsentExpiryPolicy.Normalize(request.ExpiresAt);
        // The check uses the normalised expiry, which is also the value stored on the rule; a null
        // expiry is stored as a rule that never expires.
        if (ConsentExpiryPolicy.IsPast(normalisedExpiry))
        {
            return "Expiry is in the past — the rule would be purged immediately and "
                + "never take effect. Pick a future date/time, or leave expiry empty for a "
                + "non-expiring rule.";
        }

        // The operation string fills both Capability and OperationString; a null expiry means the
        // rule never expires. Its source is the user tier the consent page lists and removes.
        var rule = new ConsentRule
        {
            PluginName = request.PluginKey,
            Capability = request.OperationString,
            OperationString = request.OperationString,
            Level = MapConsentLevelToDomain(request.Level),
            Source = ConsentRuleSource.Ephemeral,
            ExpiresAt = normalisedExpiry,
        };

        try
        {
            // Only a failure of this store write produces an error string; later steps cannot.
            await _consentStore.SetRuleAsync(rule, scope.UserId, scope.TenantId, ct);

            // Audit logging is best-effort: any exception is swallowed so an already-stored rule
            // still reports success.
            try
            {
                // The resource id joins plugin key and operation, for example "mail/send"; the
                // metadata records "*" for missing names and "never" for no expiry.
                _audit.Log(new AuditEvent
                {
                    Action = AuditAction.ConfigurationChange,
                    ActorId = scope.UserId,
                    ActorType = ActorType.User,
                    TenantId = scope.TenantId,
                    ResourceType = "consent",
                    ResourceId = $"{request.PluginKey}/{request.OperationString}",
                    Source = "plugin-settings-ui",
                    Operation = "set",
                    Metadata = new Dictionary<string, object?>
                    {
                        ["pluginName"] = rule.PluginName ?? "*",
                        ["capability"] = rule.Capability ?? "*",
                        ["operationString"] = rule.OperationString ?? "*",
                        ["level"] = rule.Level.ToString(),
                        ["source"] = rule.Source.ToString(),
                        ["expiresAt"] = rule.ExpiresAt?.ToString("O") ?? "never",
                    },
                    Description = $"Per-op consent set: {request.PluginKey}/{request.OperationString} → {rule.Level}",
                });
            }
            catch { }

            // Post the new per-op rule onto the consent-rule event sink.
            if (_ruleEvents is not null)
            {
                // The rule event is posted as "granted" with the signed-in user as actor, after
                // the store write and audit.
                try
                {
                    await _ruleEvents.RecordAsync(
                        ConsentRuleEvent.FromRule(rule, scope.TenantId,
                            eventType: "granted", actor: scope.UserId, surface: "plugin-settings-ui"),
                        ct);
                }
                catch { /* bus failures must not surface to the UI */ }
            }

            // Success is returned even when the audit entry or rule event failed.
            return null;
        }
        catch (Exception ex)
        {
            // Reached only when the consent store write throws; no audit entry or event is written
            // then.
            return $"Failed to update operation: {ex.Message}";
        }
    }

    /// <summary>
    /// Any loader exception yields null, so a plugin the loader cannot read can still reach
    /// credential validation.
    /// </summary>
    private PluginManifest? SafeGetManifest(string key)
    {
        try { return _pluginLoader.GetManifest(key); }
        catch { return null; }
    }

    /// <summary>
    /// Unmapped UI levels fall back to Ask.
    /// </summary>
    private static ValraVan.Plugin.Abstractions.Consent.ConsentLevel MapConsentLevelToDomain(UiConsentLevel level) => level switch
    {
        UiConsentLevel.Allow => Plugin.Abstractions.Consent.ConsentLevel.Allow,
        UiConsentLevel.AllowOtp => Plugin.Abstractions.Consent.ConsentLevel.AllowOtp,
        UiConsentLevel.Ask => Plugin.Abstractions.Consent.ConsentLevel.Ask,
        UiConsentLevel.Block => Plugin.Abstractions.Consent.ConsentLevel.Block,
        _ => Plugin.Abstractions.Consent.ConsentLevel.Ask
    };
}
