namespace ValraVan.UI.Services;

/// <summary>
/// Maps a component type to the UI renderer type that draws it.
/// </summary>
public interface IPluginComponentRegistry
{
    /// <summary>Registers <paramref name="rendererType"/> for <paramref name="componentType"/>.</summary>
    void Register(Type componentType, Type rendererType);

    /// <summary>Resolves the renderer type for <paramref name="componentType"/>, or null when none is registered.</summary>
    Type? GetRenderer(Type componentType);
}
