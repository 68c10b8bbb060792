using System.Text.Json;
using ValraVan.Infrastructure.MultiTenant;
using ValraVan.UI.Abstractions.Models;
using ValraVan.UI.Services;
using ValraVan.Domain.Entities;
using ValraVan.Storage.Abstractions;
using Microsoft.Extensions.Logging;
using PluginAbstr = ValraVan.Plugin.Abstractions;

namespace ValraVan.Api.Services;

/// <summary>
/// Server-side implementation of <see cref="IPluginPageDataService"/> that invokes
/// plugin operations in-process via <see cref="PluginAbstr.IPluginRegistry"/>.
/// This allows the Blazor frontend to call plugins through a service abstraction
/// rather than raw HTTP endpoints, enabling consistent error handling, logging,
/// and tenant-credential resolution for all frontend-backend communications.
/// </summary>
public sealed class PluginPageDataService : IPluginPageDataService
{
    private readonly PluginAbstr.IPluginRegistry _registry;
    private readonly ITenantContext _tenantContext;
    private readonly IRepository<Tenant> _tenantRepository;
    private readonly ILogger<PluginPageDataService> _logger;

    public PluginPageDataService(
        PluginAbstr.IPluginRegistry registry,
        ITenantContext tenantContext,
        IRepository<Tenant> tenantRepository,
        ILogger<PluginPageDataService> logger)
    {
        _registry = registry;
        _tenantContext = tenantContext;
        _tenantRepository = tenantRepository;
        _logger = logger;
    }

    /// <inheritdoc />
    public async Task<JsonDocument> FetchAsync(
        string pluginName,
        string operationName,
        UiScopeContext scope,
        Dictionary<string, string>? parameters = null,
        CancellationToken ct = default)
    {
        // Consent challenges and other failures come back as results from the call below, and only
        // here are they turned into exceptions.
        var result = await ExecuteAsync(pluginName, operationName, scope, parameters, ct: ct);

        if (!result.Success)
        {
            // A consent challenge is checked first so the UI can tell "confirm and retry" apart
            // from a plain failure.
            if (PluginConsentRequiredException.IsChallenge(result.ErrorCode))
                throw new PluginConsentRequiredException(pluginName, operationName, result.Error!, result.ErrorCode);
            throw new PluginOperationFailedException(pluginName, operationName, result.Error!, result.ErrorCode);
        }

        // A successful call can still carry no data when the plugin returned neither an item nor a
        // non-empty item list, so callers of this method may receive null.
        return result.Data!;
    }

    /// <inheritdoc />
    public async Task<PluginPageResult> ExecuteAsync(
        string pluginName,
        string operationName,
        UiScopeContext scope,
        Dictionary<string, string>? parameters = null,
        string? consentToken = null,
        string? correlationId = null,
        CancellationToken ct = default)
    {
        var domainScope = MapToDomainScope(scope);

        // Build the generic request. The plugin parses the action from the JSON
        // body, so the operation name is injected as the "action" property next
        // to the caller's parameters.
        var argsDict = new Dictionary<string, object?>
        {
            ["action"] = operationName
        };
        // Caller parameters are copied after "action", so a parameter named "action" overwrites
        // the operation name in the body.
        if (parameters is not null)
            foreach (var kv in parameters)
                argsDict[kv.Key] = kv.Value;

        // Round-tripping through a string is what turns the dictionary into a JsonDocument.
        var parametersJson = JsonDocument.Parse(JsonSerializer.Serialize(argsDict));

        var request = new PluginAbstr.PluginRequest
        {
            Operation = PluginAbstr.PluginOperation.Execute,
            OperationString = operationName,
            Context = domainScope,
            Parameters = parametersJson,
            ConsentToken = consentToken,
            CorrelationId = string.IsNullOrEmpty(correlationId)
                ? Guid.NewGuid().ToString()
                : correlationId!
        };

        // Restore ambient tenant for the duration of the dispatch.
        //
        // Per-tenant SQL plugins read credentials via ITenantPluginCredentialsRepository,
        // which throws TenantNotResolvedException when ITenantContext.Current is null.
        // Blazor scoped sessions don't carry the tenant across DI handlers without
        // an explicit hydration step (FN5.4 gap).
        //
        // We perform a single indexed lookup by `TenantId` when the ambient context
        // is empty. The string scope.TenantId is the externally-visible public-id
        // (`TEN-xxxxx...`); Tenant.Id is the database surrogate key which is never
        // surfaced through the UI.
        var tenantWasSet = false;
        // Hydration happens only when no tenant is already ambient, so an existing tenant is never
        // replaced. An unknown tenant id leaves the context empty and the call proceeds without
        // one.
        if (_tenantContext.Current is null && !string.IsNullOrEmpty(scope.TenantId))
        {
            var hydrated = await _tenantRepository.FindOneAsync(
                t => t.TenantId == scope.TenantId, ct);
            if (hydrated is not null)
            {
                _tenantContext.SetCurrent(hydrated);
                // This flag records that this call set the tenant, so the finally block clears
                // only what it set.
                tenantWasSet = true;
            }
        }

        try
        {
            var result = await _registry.ExecuteAsync(pluginName, request, ct);

            if (!result.Success)
            {
                _logger.LogWarning(
                    "Plugin page data fetch failed: {ErrorCode} {Error}",
                    result.ErrorCode, result.Error);
                // The item is passed through on failure as well, since a failed result may still
                // carry a payload for the UI.
                return PluginPageResult.Fail(result.Error!, result.ErrorCode, result.Item);
            }

            // Prefer the single-item result; fall back to materialising the Items list.
            var data = result.Item;
            // An empty Items list is treated the same as no items and leaves data null rather than
            // an empty JSON array.
            if (data is null && result.Items is { Count: > 0 })
            {
                // Several items are combined into one JSON array document, so the page receives a
                // single document either way.
                data = JsonDocument.Parse(JsonSerializer.Serialize(
                    result.Items.Select(d => d.RootElement)));
            }

            return PluginPageResult.Ok(data);
        }
        // Surface consent gates as a typed signal so the UI can
        // show a "confirm to proceed" modal and retry with the consent token.
        catch (PluginAbstr.Dispatch.PluginConsentException consentEx)
        {
            _logger.LogInformation(
                "Plugin op {Plugin}.{Operation} gated: {Code}",
                pluginName, operationName, consentEx.ErrorCode);
            return PluginPageResult.Fail(
                consentEx.Message, consentEx.ErrorCode, null);
        }
        catch (Exception ex)
        {
            // Every other exception becomes a failed result without an error code, so FetchAsync
            // reports it as a plain operation failure and never as a consent challenge.
            _logger.LogError(ex, "Failed to fetch data from {Plugin}.{Operation}", pluginName, operationName);
            return PluginPageResult.Fail(ex.Message);
        }
        finally
        {
            if (tenantWasSet)
            {
                // Restore the prior (null) ambient state so we don't leak the
                // tenant into the rest of the Blazor circuit's lifetime.
                _tenantContext.SetCurrent(null);
            }
        }
    }

    /// <summary>
    /// The trailing null arguments are passed explicitly; only the channel is fixed, to Ui.
    /// </summary>
    private static PluginAbstr.ScopeContext MapToDomainScope(UiScopeContext ui)
    {
        // Calls from UI pages are authenticated and arrive through the UI channel.
        return PluginAbstr.ScopeContext.FromAuthenticated(
            ui.UserId,
            ui.TenantId,
            ui.Email,
            ui.ProjectId,
            PluginAbstr.Consent.CallerChannel.Ui,
            null,
            null,
            null);
    }
}
