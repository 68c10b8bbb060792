using Microsoft.Extensions.DependencyInjection;

namespace Dispatch.Modules;

/// <summary>
/// Fluent builder used by <c>AddDispatchModules</c> to register modules
/// and their per-module placement/backpressure options.
/// </summary>
public sealed class ModuleHostBuilder
{
    private readonly IServiceCollection _services;
    private readonly ModuleRegistry _registry;

    internal ModuleHostBuilder(IServiceCollection services)
    {
        _services = services;
        // Reuse a registry already stored as an instance, so repeated builder calls append to one
        // shared list instead of starting another.
        var existing = services.FirstOrDefault(d => d.ServiceType == typeof(ModuleRegistry));
        if (existing?.ImplementationInstance is ModuleRegistry registry)
        {
            _registry = registry;
            return;
        }

        _registry = new ModuleRegistry();
        // A registration that holds no instance is dropped, so the container resolves exactly the
        // object this builder fills.
        if (existing is not null)
            _services.Remove(existing);
        _services.AddSingleton(_registry);
    }

    /// <summary>Registers a module of type <typeparamref name="TModule"/> with default options.</summary>
    public ModuleHostBuilder AddModule<TModule>() where TModule : class, IModule, new()
    {
        // Every call creates a new instance, so adding one type twice yields two separate
        // registrations.
        _registry.Add(new TModule(), new ModuleOptions());
        return this;
    }

    /// <summary>Registers a module of type <typeparamref name="TModule"/>, configuring its options.</summary>
    public ModuleHostBuilder AddModule<TModule>(Action<ModuleOptions> configure)
        where TModule : class, IModule, new()
    {
        ArgumentNullException.ThrowIfNull(configure);
        var options = new ModuleOptions();
        // The callback runs before anything is added; if it throws, the module is not registered.
        configure(options);
        _registry.Add(new TModule(), options);
        return this;
    }

    /// <summary>Registers an existing module instance with default options.</summary>
    public ModuleHostBuilder AddModule(IModule module)
    {
        ArgumentNullException.ThrowIfNull(module);
        _registry.Add(module, new ModuleOptions());
        return this;
    }

    /// <summary>Registers an existing module instance, configuring its options.</summary>
    public ModuleHostBuilder AddModule(IModule module, Action<ModuleOptions> configure)
    {
        ArgumentNullException.ThrowIfNull(module);
        ArgumentNullException.ThrowIfNull(configure);
        var options = new ModuleOptions();
        configure(options);
        _registry.Add(module, options);
        return this;
    }
}
