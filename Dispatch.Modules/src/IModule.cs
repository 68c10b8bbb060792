using Microsoft.Extensions.DependencyInjection;

namespace Dispatch.Modules;

/// <summary>
/// Contract for a self-contained feature module loaded by the host in dependency order.
/// </summary>
public interface IModule
{
    /// <summary>
    /// Module identity; the bus keys channels and subscriptions by this string, compared ordinally.
    /// </summary>
    string Name { get; }

    /// <summary>
    /// Type-based dependency declarations. The loader orders modules topologically
    /// so that every dependency's <see cref="ConfigureServices"/> runs before
    /// the dependent module.
    ///
    /// <para>A dependency on an open generic or interface type cannot be named as a
    /// single <see cref="Type"/> — wire those through DI in your module's services
    /// registration instead, where the type pattern is more flexible.</para>
    /// </summary>
    IEnumerable<Type> DependsOn => Array.Empty<Type>();

    /// <summary>
    /// Configure DI services for this module. Called during module
    /// registration, before the host's service provider is built.
    /// </summary>
    void ConfigureServices(IServiceCollection services, ModuleContext context);
}
