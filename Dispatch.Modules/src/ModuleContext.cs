using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;

namespace Dispatch.Modules;

/// <summary>
/// Passed to each module while it configures services, before the host's provider is built.
/// </summary>
public sealed class ModuleContext
{
    public required IConfiguration Configuration { get; init; }

    public required IHostEnvironment Environment { get; init; }

    /// <summary>
    /// Generic service provider exposed by the host. Modules resolve arbitrary
    /// host services from here without coupling to the packages that provide them.
    ///
    /// Modules should fetch what they need defensively (e.g. via
    /// <c>GetService&lt;T&gt;()</c>) and no-op when the service isn't available, so
    /// a module that depends on optional host capabilities still loads
    /// cleanly without them.
    /// </summary>
    public required IServiceProvider HostServices { get; init; }

    /// <summary>
    /// Shared bus used for broadcast, direct send and request/reply between modules.
    /// </summary>
    public required IModuleBus Bus { get; init; }
}
