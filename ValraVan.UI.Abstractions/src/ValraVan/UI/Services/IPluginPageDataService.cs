/*
 * Calls a named plugin operation within a UI scope with optional string parameters, either reading
 * its JSON or executing it for a result.
 */
using System.Text.Json;
using ValraVan.UI.Abstractions.Models;

namespace ValraVan.UI.Services;

public interface IPluginPageDataService
{
    Task<JsonDocument?> FetchAsync(
        string pluginName,
        string operationName,
        UiScopeContext scope,
        Dictionary<string, string>? parameters = null,
        CancellationToken ct = default);

    /// <summary>
    /// Unlike FetchAsync, this also takes an optional consent token and correlation id.
    /// </summary>
    Task<PluginPageResult> ExecuteAsync(
        string pluginName,
        string operationName,
        UiScopeContext scope,
        Dictionary<string, string>? parameters = null,
        string? consentToken = null,
        string? correlationId = null,
        CancellationToken ct = default);
}
