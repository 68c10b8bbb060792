/*
 * Builds one runtime per registered module and drives their lifecycle as a hosted service. The
 * constructor rejects duplicate names, sorts modules by dependency and fills _runtimes in that
 * order, and StartAsync walks it in that order so each module's dependencies are decided before
 * the module itself. Modules disabled by topology, and any module depending on a skipped one, are
 * not started; AutoStart=false modules are deferred; remote modules start without a message loop.
 * StopAsync stops in reverse order and then disposes every runtime. The per-name methods resolve a
 * runtime via GetRuntime, whose KeyNotFoundException ModuleHealthCheck turns into a failure
 * result.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Dispatch.Modules;

/// <summary>
/// Lifecycle orchestrator that creates, topologically sorts, and manages the start/stop
/// sequence for all registered modules.
/// </summary>
internal sealed partial class ModuleHost : IModuleHost, IHostedService
{
    private readonly ModuleBus? _bus;
    private readonly IConfiguration? _configuration;
    private readonly IHostEnvironment? _environment;
    private readonly ILoggerFactory _loggerFactory;
    private readonly IServiceProvider _hostServices;
    private readonly ILogger<ModuleHost> _logger;
    private readonly IModuleTopologyProvider _topologyProvider;
    /// <summary>
    /// Keyed by module name with ordinal (case-sensitive) comparison; written only in the
    /// constructor, so its contents are fixed after construction.
    /// </summary>
    private readonly Dictionary<string, ModuleRuntime> _runtimes = new(StringComparer.Ordinal);

    /// <summary>
    /// Initializes a new instance of the <see cref="ModuleHost"/> class.
    /// </summary>
    /// <param name="bus">The module communication bus.</param>
    /// <param name="registry">The module registry containing all registrations.</param>
    /// <param name="configuration">The application configuration.</param>
    /// <param name="environment">The host environment.</param>
    /// <param name="loggerFactory">The logger factory.</param>
    /// <param name="hostServices">The host service provider.</param>
    /// <param name="topologyProvider">Optional topology provider for deployment configuration. If null, defaults to in-process for all modules.</param>
    /// <exception cref="InvalidOperationException">Thrown when duplicate module names are detected.</exception>
    public ModuleHost(
        ModuleBus? bus,
        ModuleRegistry registry,
        IConfiguration? configuration,
        IHostEnvironment? environment,
        ILoggerFactory loggerFactory,
        IServiceProvider hostServices,
        IModuleTopologyProvider? topologyProvider = null)
    {
        ArgumentNullException.ThrowIfNull(registry);
        ArgumentNullException.ThrowIfNull(loggerFactory);
        ArgumentNullException.ThrowIfNull(hostServices);

        _bus = bus;
        _configuration = configuration;
        _environment = environment;
        _loggerFactory = loggerFactory;
        _hostServices = hostServices;
        _logger = loggerFactory.CreateLogger<ModuleHost>();
        // With no provider every module gets the in-process default, so StartAsync never skips a
        // module for being disabled or remote.
        _topologyProvider = topologyProvider ?? new InProcessModuleTopologyProvider();

        var modules = registry.Registrations.Select(r => r.Module).ToList();

        var options = new Dictionary<string, ModuleOptions>(StringComparer.Ordinal);
        foreach (var reg in registry.Registrations)
        {
            // Duplicate names are rejected here, before sorting, so the options lookup below has
            // exactly one entry per name.
            if (!options.TryAdd(reg.Module.Name, reg.Options))
            {
                throw new InvalidOperationException(
                    $"Module '{reg.Module.Name}' is already registered.");
            }
        }

        // Per the class summary this is a topological sort; the start loop's skip propagation
        // depends on dependencies being inserted before their dependents.
        var sortedModules = ModuleDependencyGraph.Sort(modules);
        foreach (var module in sortedModules)
        {
            // Each module gets its own context object; the null-forgiving operators pass through
            // whatever nulls the constructor received.
            var context = new ModuleContext
            {
                Bus = _bus!,
                Configuration = _configuration!,
                Environment = _environment!,
                HostServices = _hostServices
            };

            // Cannot miss, because every sorted module came from the registrations used to fill
            // the options map.
            var moduleOptions = options[module.Name];
            var runtime = new ModuleRuntime(module, moduleOptions, _bus, context, loggerFactory);
            if (!_runtimes.TryAdd(module.Name, runtime))
            {
                throw new InvalidOperationException($"Module '{module.Name}' is already registered.");
            }
        }
    }

    /// <inheritdoc />
    public IReadOnlyDictionary<string, ModuleState> GetModuleStates()
    {
        // Returns a new dictionary, so callers hold a snapshot that later state changes do not
        // update.
        var states = new Dictionary<string, ModuleState>(_runtimes.Count, StringComparer.Ordinal);
        foreach (var (name, runtime) in _runtimes)
        {
            states[name] = runtime.State;
        }

        return states;
    }

    /// <inheritdoc />
    public ModuleState GetModuleState(string moduleName)
    {
        return GetRuntime(moduleName).State;
    }

    /// <inheritdoc />
    public Task StartModuleAsync(string moduleName, CancellationToken ct)
    {
        return GetRuntime(moduleName).StartAsync(ct);
    }

    /// <inheritdoc />
    public Task StopModuleAsync(string moduleName, CancellationToken ct)
    {
        return GetRuntime(moduleName).StopAsync(ct);
    }

    /// <inheritdoc />
    public async Task RestartModuleAsync(string moduleName, CancellationToken ct)
    {
        // If StopAsync throws, StartAsync is never reached and the exception propagates to the
        // caller.
        var runtime = GetRuntime(moduleName);
        await runtime.StopAsync(ct).ConfigureAwait(false);
        await runtime.StartAsync(ct).ConfigureAwait(false);
    }

    // ── IHostedService implementation ───────────────────────────────

    /// <inheritdoc />
    public async Task StartAsync(CancellationToken ct)
    {
        LogHostStarting(_logger, _runtimes.Count);

        // Track which modules are skipped due to disabled topology
        var skippedModules = new HashSet<string>(StringComparer.Ordinal);

        foreach (var (name, runtime) in _runtimes)
        {
            // Topology is read at start time rather than at construction, so it reflects the
            // provider's current answer.
            var topology = _topologyProvider.GetTopology(runtime.ModuleType);
            if (topology == ModuleTopology.Disabled)
            {
                skippedModules.Add(name);
                LogModuleDisabled(_logger, name);
                continue;
            }

            // Check if any dependency was skipped (transitive propagation)
            var skippedDependency = FindSkippedDependency(runtime, skippedModules);
            // Propagation is transitive because earlier modules are already in the set: if A is
            // disabled, B depends on A and C depends on B, A is added, then B finds A, then C
            // finds B.
            if (skippedDependency is not null)
            {
                skippedModules.Add(name);
                LogModuleSkippedDisabledDependency(_logger, name, skippedDependency);
                continue;
            }

            // Deferred modules are not added to skippedModules, so modules depending on them may
            // still start here.
            if (!runtime.Options.AutoStart)
            {
                LogModuleAutoStartSkipped(_logger, name);
                continue;
            }

            // A failure is logged and the loop continues; the failed module is not marked skipped,
            // so its dependents are still attempted.
            try
            {
                // Remote modules need their Start() called but no message loop.
                if (topology == ModuleTopology.Remote)
                {
                    LogModuleSkippedRemote(_logger, name);
                }

                // The second argument is false only for remote modules, which start without an
                // inbound message loop.
                await runtime.StartAsync(ct, topology != ModuleTopology.Remote).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                LogModuleAutoStartFailed(_logger, name, ex);
            }
        }

        LogHostStarted(_logger, _runtimes.Count);
    }

    /// <inheritdoc />
    public async Task StopAsync(CancellationToken ct)
    {
        LogHostStopping(_logger);

        // Reverse of the sorted order, so dependents stop before the modules they depend on; a
        // failing stop is logged and the rest still stop.
        foreach (var (name, runtime) in _runtimes.Reverse())
        {
            try
            {
                await runtime.StopAsync(ct).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                LogModuleStopFailed(_logger, name, ex);
            }
        }

        // Dispose all module runtimes to release resources
        foreach (var runtime in _runtimes.Values)
        {
            // Disposal runs only after every module has been asked to stop, walking the runtimes
            // in forward order.
            await runtime.DisposeAsync().ConfigureAwait(false);
        }

        LogHostStopped(_logger);
    }

    // ── Private helpers ─────────────────────────────────────────────

    private ModuleRuntime GetRuntime(string moduleName)
    {
        // ModuleHealthCheck catches exactly this exception type to report an unregistered module.
        if (!_runtimes.TryGetValue(moduleName, out var runtime))
        {
            throw new KeyNotFoundException($"Module '{moduleName}' is not registered.");
        }

        return runtime;
    }

    /// <summary>
    /// Finds the name of a skipped dependency for a given module runtime, or null
    /// if none of its dependencies are skipped.
    /// </summary>
    /// <param name="runtime">The module runtime to check.</param>
    /// <param name="skippedModules">The set of module names that have been skipped.</param>
    private string? FindSkippedDependency(ModuleRuntime runtime, HashSet<string> skippedModules)
    {
        // Returns the first skipped dependency found, checking dependencies in DependsOn order;
        // each one is a linear scan over all runtimes.
        foreach (var depType in runtime.DependsOn)
        {
            // Find the module name corresponding to this dependency type
            foreach (var (name, candidateRuntime) in _runtimes)
            {
                // Dependencies are declared as types, so the match is by module type and the name
                // is only what the log reports.
                if (candidateRuntime.ModuleType == depType && skippedModules.Contains(name))
                {
                    return name;
                }
            }
        }

        return null;
    }

    // ── Source-generated log methods ─────────────────────────────────

    [LoggerMessage(Level = LogLevel.Information, Message = "Module host starting with {Count} registered module(s)")]
    private static partial void LogHostStarting(ILogger logger, int count);

    /// <summary>
    /// The count passed here is the total number of registered modules, whether or not each one
    /// started.
    /// </summary>
    [LoggerMessage(Level = LogLevel.Information, Message = "Module host started — {Count} module(s) active")]
    private static partial void LogHostStarted(ILogger logger, int count);

    [LoggerMessage(Level = LogLevel.Information, Message = "Module host stopping")]
    private static partial void LogHostStopping(ILogger logger);

    [LoggerMessage(Level = LogLevel.Information, Message = "Module host stopped")]
    private static partial void LogHostStopped(ILogger logger);

    [LoggerMessage(Level = LogLevel.Error, Message = "Module '{ModuleName}' failed to auto-start")]
    private static partial void LogModuleAutoStartFailed(ILogger logger, string moduleName, Exception ex);

    /// <summary>
    /// Only the topology and AutoStart messages carry explicit event ids (100 to 103); the host
    /// lifecycle and failure messages have none.
    /// </summary>
    [LoggerMessage(EventId = 100, Level = LogLevel.Information, Message = "Module '{ModuleName}' is disabled by topology — skipping start")]
    private static partial void LogModuleDisabled(ILogger logger, string moduleName);

    [LoggerMessage(EventId = 102, Level = LogLevel.Information, Message = "Module '{ModuleName}' has AutoStart=false — deferring start until explicitly triggered")]
    private static partial void LogModuleAutoStartSkipped(ILogger logger, string moduleName);

    [LoggerMessage(EventId = 101, Level = LogLevel.Information, Message = "Module '{ModuleName}' is remote — starting without inbound message loop")]
    private static partial void LogModuleSkippedRemote(ILogger logger, string moduleName);

    [LoggerMessage(Level = LogLevel.Error, Message = "Module '{ModuleName}' failed to stop")]
    private static partial void LogModuleStopFailed(ILogger logger, string moduleName, Exception ex);

    /// <summary>
    /// Logged at Warning, unlike the direct topology skip, because this module was itself enabled
    /// but cannot start.
    /// </summary>
    [LoggerMessage(EventId = 103, Level = LogLevel.Warning, Message = "Module '{ModuleName}' skipped — dependency '{DependencyName}' is disabled by topology")]
    private static partial void LogModuleSkippedDisabledDependency(ILogger logger, string moduleName, string dependencyName);
}
