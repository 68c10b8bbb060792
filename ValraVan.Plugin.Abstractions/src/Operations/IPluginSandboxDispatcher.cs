using System.Text.Json;

namespace ValraVan.Plugin.Abstractions.Operations;

/// <summary>
/// Dispatches plugin operations within the sandbox.
/// </summary>
public interface IPluginSandboxDispatcher
{
    /// <summary>
    /// The caller scope and correlation id are optional; parameters arrive as JSON.
    /// </summary>
    Task<PluginResult> DispatchAsync(string key, string operationString, JsonDocument parameters, ScopeContext? callerScope = null, string? correlationId = null, CancellationToken ct = default);
}
