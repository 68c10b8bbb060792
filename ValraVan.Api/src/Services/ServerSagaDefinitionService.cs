/*
 * Manages saga definitions for the signed-in user's tenant: it lists them, returns their raw JSON,
 * saves them, and turns a stored definition into a new saga. Each public method first calls
 * RequireTenant and passes the identity's tenant id to the store, so callers never pick the tenant
 * themselves. To instantiate, it loads the record (a null version is passed straight to the
 * store), copies out its steps array as JSON text, and hands that with the name, description and
 * identity details to the saga service's CreateAsync, returning that call's string result.
 */
using ValraVan.Application.Interfaces;
using ValraVan.Application.Plugins;
using ValraVan.UI.Abstractions;
using ValraVan.UI.Abstractions.Services;

namespace ValraVan.Api.Services;

/// <summary>
/// Server-host <see cref="IUiSagaDefinitionService"/>: reads/writes the tenant-scoped
/// <see cref="ISagaDefinitionStore"/> and can expand a nested-saga definition into a new saga,
/// reusing the existing <see cref="IUiSagaService.CreateAsync"/> template-creation path.
/// </summary>
public sealed class ServerSagaDefinitionService : IUiSagaDefinitionService
{
    private readonly ISagaDefinitionStore _store;
    private readonly IUiSagaService _sagas;
    private readonly IIdentityContext _identity;

    public ServerSagaDefinitionService(ISagaDefinitionStore store, IUiSagaService sagas, IIdentityContext identity)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _sagas = sagas ?? throw new ArgumentNullException(nameof(sagas));
        _identity = identity ?? throw new ArgumentNullException(nameof(identity));
    }

    public async Task<IReadOnlyList<UiSagaDefinitionRow>> ListAsync(CancellationToken ct = default)
    {
        string tenantId = RequireTenant();
        var rows = await _store.ListAsync(tenantId, ct).ConfigureAwait(false);
        // Every row gets true as its last argument, and the store's order is kept.
        return rows.Select(r => new UiSagaDefinitionRow(r.SagaId, r.Version, r.Name, r.Description, true)).ToList();
    }

    public async Task<string?> GetJsonAsync(string sagaId, int? version = null, CancellationToken ct = default)
    {
        string tenantId = RequireTenant();
        var record = await _store.GetAsync(tenantId, sagaId, version, ct).ConfigureAwait(false);
        return record?.Json;
    }

    public async Task UpsertAsync(string sagaId, string json, CancellationToken ct = default)
    {
        string tenantId = RequireTenant();
        var record = SagaDefinitionRecord.FromJson(tenantId, json);
        // FromJson takes the tenant from identity, not from the payload, and the payload's saga id
        // must match the caller's id exactly and case-sensitively, so a body naming another saga
        // cannot be written under this id.
        if (!string.Equals(record.SagaId, sagaId, StringComparison.Ordinal))
        {
            throw new ArgumentException(
                $"URL sagaId '{sagaId}' does not match the payload sagaId '{record.SagaId}'.",
                nameof(sagaId));
        }
        await _store.UpsertAsync(record, ct).ConfigureAwait(false);
    }

    public async Task<string> InstantiateAsync(string sagaId, int? version = null, CancellationToken ct = default)
    {
        string tenantId = RequireTenant();
        var record = await _store.GetAsync(tenantId, sagaId, version, ct).ConfigureAwait(false)
                     ?? throw new InvalidOperationException(
                         $"Saga definition '{sagaId}' (version {version?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "latest"}) was not found.");

        // Extract the nested "steps" array verbatim from the persisted envelope and hand it to
        // the existing template-creation path.
        string stepsJson = ExtractStepsArrayJson(record.Json);
        // UserId cannot be empty here because RequireTenant already checked it, so the
        // empty-string fallback only satisfies the nullable type.
        return await _sagas.CreateAsync(
            record.Name,
            record.Description,
            stepsJson,
            _identity.UserId ?? string.Empty,
            tenantId,
            _identity.Email,
            ct).ConfigureAwait(false);
    }

    private string RequireTenant()
    {
        // All three checks must pass: an empty or null TenantId or UserId is rejected even when
        // the user is authenticated.
        if (_identity is not { IsAuthenticated: true }
            || string.IsNullOrEmpty(_identity.TenantId)
            || string.IsNullOrEmpty(_identity.UserId))
        {
            throw new InvalidOperationException("You must be signed in with a tenant to manage saga definitions.");
        }
        return _identity.TenantId;
    }

    private static string ExtractStepsArrayJson(string definitionJson)
    {
        // GetRawText returns a new string, so the result stays valid after the using block
        // disposes the document.
        using var doc = System.Text.Json.JsonDocument.Parse(definitionJson);
        // If "steps" is missing or is not an array (for example an object or null), this returns
        // "[]", so the saga is created with no steps. Malformed JSON makes Parse throw instead.
        return doc.RootElement.TryGetProperty("steps", out var steps) && steps.ValueKind == System.Text.Json.JsonValueKind.Array
            ? steps.GetRawText()
            : "[]";
    }
}
