using ValraVan.Application.Abstractions.Actions;
using ValraVan.Application.Audit;
using ValraVan.Plugin.Abstractions;
using ValraVan.Plugin.Abstractions.Consent;
using ValraVan.UI.Abstractions;
using ValraVan.UI.Abstractions.Models;
using ValraVan.UI.Abstractions.Services;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Http;

namespace ValraVan.Api.Services;

/// <inheritdoc cref="IUiConsentService"/>
public sealed class ServerConsentService : IUiConsentService
{
    private readonly IConsentStore _consentStore;
    private readonly IPluginRegistry _pluginRegistry;
    private readonly IPluginManifestOps _manifestOps;
    private readonly IIdentityContext _identity;
    private readonly AuthenticationStateProvider _authStateProvider;
    private readonly IAuditLogger _audit;
    private readonly IConsentRuleEventSink _ruleEvents;
    private readonly IHttpContextAccessor _httpContextAccessor;

    public ServerConsentService(
        IConsentStore consentStore,
        IPluginRegistry pluginRegistry,
        IPluginManifestOps manifestOps,
        IIdentityContext identity,
        AuthenticationStateProvider authStateProvider,
        IAuditLogger audit,
        IConsentRuleEventSink? ruleEvents = null,
        IHttpContextAccessor? httpContextAccessor = null)
    {
        _consentStore = consentStore;
        _pluginRegistry = pluginRegistry;
        _manifestOps = manifestOps;
        _identity = identity;
        _authStateProvider = authStateProvider;
        _audit = audit;
        // The null-forgiving operator only silences the compiler; the field stays null when no
        // sink is registered, and RecordRuleEventAsync checks for that before every use.
        _ruleEvents = ruleEvents!;
        // May also be null; ResolveSurface reads it through ?. so a missing accessor yields
        // "consent-ui" rather than throwing.
        _httpContextAccessor = httpContextAccessor!;
    }

    /// <summary>
    /// Lista tutte le regole. Con scope utente/tenant — include
    /// SOLO le regole visibili a quell'identità. Senza scope
    /// (anonymous) → lista non filtrata per identità.
    /// </summary>
    public async Task<IReadOnlyList<UiConsentRule>> ListAllAsync(CancellationToken ct)
    {
        ScopeContext? scope = await ResolveScopeAsync();
        IReadOnlyList<ConsentRule> rules = scope is not null
            ? await _consentStore.ListAllAsync(scope.UserId, scope.TenantId, ct)
            : await _consentStore.ListAllAsync(ct);
        return rules.Select(MapRule).ToList();
    }

    /// <inheritdoc />
    public async Task AddRuleAsync(
        UiAddConsentRuleRequest request,
        CancellationToken ct)
    {
        // Operation: "*" (o vuoto) = wildcard. Altrimenti deve
        // parsare in PluginOperation; se fallisce accettiamo come
        // operation string libera.
        string? opRaw = request.Operation?.Trim();
        PluginOperation? operation = null;
        string? operationString = null;
        // Null, empty or whitespace operations leave both fields null, which stores the rule as a
        // wildcard over every operation.
        if (!string.IsNullOrWhiteSpace(opRaw))
        {
            // Names matching a PluginOperation member, in any case, become typed; anything else is
            // kept verbatim as a free-form operation string, so a typo is stored rather than
            // rejected.
            if (Enum.TryParse<PluginOperation>(opRaw, ignoreCase: true, out PluginOperation parsed))
            {
                operation = parsed;
            }
            else
            {
                operationString = opRaw;
            }
        }

        // Validation runs on the normalized value, so the past-expiry check sees the same value
        // that gets stored.
        DateTime? expiresAt = ConsentExpiryPolicy.Normalize(request.ExpiresAt);
        // Guard server-side: a past absolute expiry would be purged
        // immediately, making the rule never take effect. A grant must
        // always be able to outlive the request that made it.
        if (ConsentExpiryPolicy.IsPast(expiresAt))
        {
            throw new ArgumentException(
                "Expiry is in the past — the rule would be purged immediately and never take effect. Pick a future date/time, or leave expiry empty for a non-expiring rule.",
                nameof(request));
        }

        var rule = new ConsentRule
        {
            PluginName = string.IsNullOrWhiteSpace(request.PluginName) ? null : request.PluginName.Trim(),
            Operation = operation,
            OperationString = operationString,
            Level = MapLevelToDomain(request.Level),
            Source = ConsentRuleSource.Ephemeral,
            ExpiresAt = expiresAt
        };

        // Inserisci rule nello scope utente/tenant.
        ScopeContext? scope = await ResolveScopeAsync();
        // Without a resolved scope the rule lands in the global store, affecting every user and
        // tenant.
        if (scope is not null)
        {
            await _consentStore.SetRuleAsync(rule, scope.UserId, scope.TenantId, ct);
        }
        else
        {
            // Fallback: global scope (nessun utente risolto).
            await _consentStore.SetRuleAsync(rule, ct);
        }

        // QA-Zeta audit (reconciliation D): every mutation audited.
        AuditRuleMutation(
            operation: "set",
            scope: scope,
            pluginName: rule.PluginName,
            opDisplay: opRaw,
            ruleTuple: RuleTuple(rule),
            description: $"Consent rule set: {rule.PluginName ?? "*"}/{opRaw ?? "*"} → {rule.Level} ({rule.Source})");

        // September-C seam: consent-rule-changed event.
        await RecordRuleEventAsync(ConsentRuleEvent.FromRule(
            rule,
            tenantId: scope?.TenantId ?? "__global__",
            eventType: "granted",
            actor: scope?.UserId ?? "unknown",
            surface: ResolveSurface()), ct);
    }

    /// <inheritdoc />
    public async Task RemoveRuleAsync(
        string pluginName,
        string capability,
        string? operationDisplay,
        UiConsentRuleSource source = UiConsentRuleSource.User,
        CancellationToken ct = default)
    {
        PluginOperation? operation = null;
        string? operationString = null;
        if (!string.IsNullOrWhiteSpace(operationDisplay))
        {
            if (Enum.TryParse<PluginOperation>(operationDisplay, ignoreCase: true, out PluginOperation parsed))
            {
                operation = parsed;
            }
            else
            {
                operationString = operationDisplay;
            }
        }

        ConsentRuleSource domainSource = MapSourceToDomain(source);

        // Con identity: rimozione filtrata per tier e scope utente/tenant.
        // Senza identity: stessa rimozione nel tier bare-default (utente/tenant null).
        ScopeContext? scope = await ResolveScopeAsync();
        // Without a resolved identity, null user and tenant address the bare-default tier, the
        // rows the unscoped overloads use, still matched by operation string and tier.
        int removedCount = scope is not null
            ? await _consentStore.RemoveRuleAsync(
                pluginName, capability, operation, operationString,
                domainSource, scope.UserId, scope.TenantId, ct)
            : await _consentStore.RemoveRuleAsync(
                pluginName, capability, operation, operationString,
                domainSource, null, null, ct);

        // QA-Zeta audit: removal is audited with ACTUAL matched-row
        // count — a remove against a non-existent rule logs truthfully
        // as a no-op (count 0) rather than claiming success.
        AuditRuleMutation(
            operation: "remove",
            scope: scope,
            pluginName: pluginName,
            opDisplay: operationDisplay,
            ruleTuple: new Dictionary<string, object?>
            {
                ["pluginName"] = pluginName,
                ["capability"] = capability,
                ["operation"] = operation?.ToString(),
                ["operationString"] = operationString,
                ["source"] = domainSource.ToString(),
                ["removedCount"] = removedCount
            },
            description: removedCount > 0
                ? $"Consent rule removed: {pluginName ?? "*"}/{operationDisplay ?? "*"} ({domainSource} tier, {removedCount} rule(s))"
                : $"Consent rule removal matched NOTHING: {pluginName ?? "*"}/{operationDisplay ?? "*"} ({domainSource} tier) — no rule was removed");

        // September-C seam: a revocation is a first-class immutable
        // event — but ONLY when the removal actually removed a rule.
        // A no-op remove records no event.
        if (removedCount > 0)
        {
            // Built by hand because a removal has no ConsentRule instance; the fields mirror the
            // removal key, and level and expiry are absent.
            await RecordRuleEventAsync(new ConsentRuleEvent
            {
                TenantId = scope?.TenantId ?? "__global__",
                EventType = "revoked",
                Actor = scope?.UserId ?? "unknown",
                Surface = ResolveSurface(),
                PluginName = pluginName,
                Capability = capability,
                Operation = operation?.ToString(),
                OperationString = operationString,
                Source = domainSource.ToString()
            }, ct);
        }
    }

    /// <inheritdoc />
    public Task<IReadOnlyList<string>> GetPluginNamesAsync(CancellationToken ct)
    {
        List<string> names = _pluginRegistry.GetPlugins().Select(p => p.Name).ToList();
        return Task.FromResult<IReadOnlyList<string>>(names);
    }

    /// <inheritdoc />
    public Task<IReadOnlyList<string>> GetOperationsAsync(string pluginName, CancellationToken ct)
    {
        string? plugin = string.IsNullOrWhiteSpace(pluginName) ? null : pluginName.Trim();
        // With a blank plugin name this lists operations across all plugins. Plugin matching
        // ignores case but deduplication is ordinal, so "Read" and "read" both appear.
        List<string> operations = _manifestOps.All()
            .Where(o => plugin is null || string.Equals(o.Item1, plugin, StringComparison.OrdinalIgnoreCase))
            .Select(o => o.Item2)
            .Distinct(StringComparer.Ordinal)
            .OrderBy(s => s, StringComparer.Ordinal)
            .ToList();
        return Task.FromResult<IReadOnlyList<string>>(operations);
    }

    // =====================================================================
    // QA-Zeta audit helpers — structured {pluginName, operation, level,
    // source, expiresAt} tuple on every consent-rule mutation.
    private static Dictionary<string, object?> RuleTuple(ConsentRule rule) => new()
    {
        ["pluginName"] = rule.PluginName,
        ["capability"] = rule.Capability,
        ["operation"] = rule.Operation?.ToString(),
        ["operationString"] = rule.OperationString,
        ["level"] = rule.Level.ToString(),
        ["source"] = rule.Source.ToString(),
        ["specificity"] = rule.Specificity,
        ["expiresAt"] = rule.ExpiresAt?.ToString("O")
    };

    private void AuditRuleMutation(
        string operation,
        ScopeContext? scope,
        string? pluginName,
        string? opDisplay,
        IDictionary<string, object?> ruleTuple,
        string description)
    {
        // Audit failure is swallowed so a logging outage cannot roll back or fail a rule change
        // that has already been persisted.
        try
        {
            // Actor falls back from scope to the raw identity to "unknown"; the tenant may stay
            // null when neither source has one.
            _audit.Log(new AuditEvent
            {
                Action = AuditAction.ConfigurationChange,
                ActorId = scope?.UserId ?? _identity.UserId ?? "unknown",
                ActorType = ActorType.User,
                TenantId = scope?.TenantId ?? _identity.TenantId,
                ResourceType = "consent",
                ResourceId = $"{pluginName ?? "*"}/{opDisplay ?? "*"}",
                Source = ResolveSurface(),
                Operation = operation,
                // Typed-tuple metadata contract: nulls dropped,
                // values as emitted (enums pre-stringified).
                Metadata = ruleTuple
                    .Where(kv => kv.Value is not null)
                    .ToDictionary(kv => kv.Key, kv => kv.Value),
                Description = description
            });
        }
        catch { /* audit must never break the consent mutation */ }
    }

    // September-C seam: publish a consent-rule-changed event. No-op until
    // a sink is registered; recording errors never break the mutation.
    private async Task RecordRuleEventAsync(ConsentRuleEvent evt, CancellationToken ct)
    {
        // Events are recorded after the store write, so an event never precedes its change, but a
        // failure here leaves the change without an event.
        if (_ruleEvents is null) return;
        try { await _ruleEvents.RecordAsync(evt, ct); }
        catch { /* seam must never break the consent mutation */ }
    }

    /// <summary>Consent-flow surface for the audit trail — API vs UI.</summary>
    private string ResolveSurface()
    {
        string? path = _httpContextAccessor?.HttpContext?.Request.Path.Value;
        // Only requests whose path begins with "/api/" count as API; no HttpContext, which can
        // happen on a Blazor circuit, is reported as UI.
        return path is not null && path.StartsWith("/api/", StringComparison.OrdinalIgnoreCase)
            ? "consent-api"
            : "consent-ui";
    }

    private async Task<ScopeContext?> ResolveScopeAsync()
    {
        // Try IIdentityContext first (may be populated by circuit state).
        ScopeContext? scope = GetScopeFromIdentity();
        // An identity that resolved to the "anonymous" placeholder user id is not trusted as a
        // real scope; the authentication state is consulted before falling back to it.
        if (scope is not null && scope.UserId != "anonymous")
        {
            return scope;
        }

        // Fallback: query AuthenticationStateProvider directly.
        try
        {
            AuthenticationState authState = await _authStateProvider.GetAuthenticationStateAsync();
            System.Security.Claims.ClaimsPrincipal? principal = authState.User;
            if (principal?.Identity?.IsAuthenticated == true)
            {
                string? userId = principal.FindFirst("sub")?.Value ?? principal.Identity?.Name;
                string? tenantId = principal.FindFirst("tenant_id")?.Value;
                // Both claims are required; a signed-in principal without "tenant_id" yields no
                // scope from this path, so callers drop to the unscoped store overloads.
                if (userId is not null && tenantId is not null)
                {
                    return new ScopeContext
                    {
                        UserId = userId,
                        TenantId = tenantId,
                        Email = principal.FindFirst("email")?.Value ?? string.Empty
                    };
                }
            }
        }
        catch
        {
            // AuthenticationStateProvider may not be available; ignore.
        }

        // Returns whatever GetScopeFromIdentity produced, which can still be an "anonymous" scope
        // with a tenant, or null when no tenant was resolved.
        return scope;
    }

    private ScopeContext? GetScopeFromIdentity()
    {
        try
        {
            if (!_identity.IsAuthenticated)
            {
                return null;
            }

            string? tenantId = _identity.TenantId;
            if (tenantId is null)
            {
                return null;
            }

            // The "anonymous" fallback here is what ResolveScopeAsync tests for to decide whether
            // to try the authentication state.
            string userId = _identity.UserId ?? _identity.DisplayName ?? "anonymous";
            return new ScopeContext
            {
                UserId = userId,
                TenantId = tenantId,
                Email = _identity.Email ?? string.Empty
            };
        }
        catch
        {
            return null;
        }
    }

    // -----------------------------------------------------------------
    // Mapping domain → UI Abstractions type

    private static UiConsentRule MapRule(ConsentRule r) => new(
        PluginName: r.PluginName,
        Capability: r.Capability,
        OperationDisplay: r.OperationString ?? r.Operation?.ToString(),
        Level: MapLevel(r.Level),
        Source: MapSource(r.Source),
        ExpiresAt: r.ExpiresAt);

    /// <summary>
    /// Unknown domain levels surface as Ask; MapLevelToDomain uses the same default in reverse.
    /// </summary>
    private static UiConsentLevel MapLevel(ConsentLevel level) => level switch
    {
        ConsentLevel.Allow => UiConsentLevel.Allow,
        ConsentLevel.AllowOtp => UiConsentLevel.AllowOtp,
        ConsentLevel.Ask => UiConsentLevel.Ask,
        ConsentLevel.Block => UiConsentLevel.Block,
        _ => UiConsentLevel.Ask
    };

    private static ConsentLevel MapLevelToDomain(UiConsentLevel level) => level switch
    {
        UiConsentLevel.Allow => ConsentLevel.Allow,
        UiConsentLevel.AllowOtp => ConsentLevel.AllowOtp,
        UiConsentLevel.Ask => ConsentLevel.Ask,
        UiConsentLevel.Block => ConsentLevel.Block,
        _ => ConsentLevel.Ask
    };

    /// <summary>
    /// The three stored tiers: manifest defaults are System, app config is Admin, rules added here
    /// (Ephemeral) are User. Unknown sources map to System.
    /// </summary>
    private static UiConsentRuleSource MapSource(ConsentRuleSource source) => source switch
    {
        ConsentRuleSource.AppConfig => UiConsentRuleSource.Admin,
        ConsentRuleSource.Ephemeral => UiConsentRuleSource.User,
        ConsentRuleSource.ManifestDefault => UiConsentRuleSource.System,
        _ => UiConsentRuleSource.System
    };

    private static ConsentRuleSource MapSourceToDomain(UiConsentRuleSource source) => source switch
    {
        UiConsentRuleSource.Admin => ConsentRuleSource.AppConfig,
        UiConsentRuleSource.User => ConsentRuleSource.Ephemeral,
        UiConsentRuleSource.System => ConsentRuleSource.ManifestDefault,
        _ => ConsentRuleSource.ManifestDefault
    };
}
