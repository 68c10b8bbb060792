using System.Text.Json;

namespace ValraVan.Plugin.Abstractions.Dispatch;

/// <summary>
/// Create typed IPluginCommand from agent's operation name + params JSON.
/// Each plugin registers its resolvers via DI.
/// </summary>
public interface IPluginCommandResolver
{
    string PluginName { get; }
    /// <summary>
    /// Returns null when this resolver cannot build a command for the operation.
    /// </summary>
    IPluginCommand? TryCreate(string operationName, JsonElement parameters, ScopeContext context);
}
