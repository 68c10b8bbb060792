using System.Collections.Concurrent;
using ValraVan.UI.Services;

namespace ValraVan.Api.Services;

/// <summary>
/// API-host implementation of <see cref="IPluginComponentRegistry"/>.
/// Maintains an in-process map to Blazor <see cref="ValraVan.UI.Plugins.IPluginComponentRenderer{TData}"/>
/// types registered by plugins at module-registration time.
///
/// Thread-safe: registration typically happens at startup before any user
/// request, but the underlying ConcurrentDictionary keeps things safe even
/// if loaders run after Run() (e.g., dynamic plugin loading).
/// </summary>
public sealed class PluginComponentRegistry : IPluginComponentRegistry
{
    /// <summary>
    /// Keyed by component type, with one renderer per type.
    /// </summary>
    private readonly ConcurrentDictionary<Type, Type> _renderers = new();

    /// <summary>
    /// Registering a component type again replaces the earlier renderer silently: the last
    /// registration wins.
    /// </summary>
    public void Register(Type componentType, Type rendererType)
        => _renderers[componentType] = rendererType;

    /// <summary>
    /// Returns null for an unregistered type rather than throwing, so callers must handle a missing
    /// renderer.
    /// </summary>
    public Type? GetRenderer(Type componentType)
        => _renderers.TryGetValue(componentType, out var r) ? r : null;
}
