/*
 * Contract every plugin exposes: descriptive metadata, plus one request-in, result-out execution
 * entry point and an async health probe.
 */
namespace ValraVan.Plugin.Abstractions;

public interface IPlugin
{
    string Name { get; }
    string Description { get; }
    string Version { get; }
    PluginType Type { get; }
    IReadOnlyList<PluginOperation> SupportedOperations { get; }
    Scope DefaultScope { get; }

    Task<PluginResult> ExecuteAsync(PluginRequest request, CancellationToken cancellationToken = default);
    Task<bool> HealthCheckAsync(CancellationToken cancellationToken = default);
}
