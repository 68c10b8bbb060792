/*
 * Keeps a case-insensitive registry of loaded plugins, either native assemblies loaded into their
 * own PluginLoadContext or Lua scripts loaded through LuaPlugin, and raises PluginsChanged on a
 * background task when that set changes. DiscoverPluginsAsync walks a directory for plugin.json
 * files and sends each one through LoadFromManifestAsync. That method checks path containment, the
 * entrypoint hash, an optional publisher signature, approval and required configuration, then
 * dispatches on the manifest type. A successful manifest load also feeds the optional operation,
 * redaction, taxonomy and driver registries under the manifest's EffectiveKey, and
 * UnloadPluginAsync and Dispose take entries back out. An optional FileSystemWatcher re-runs
 * unload and load when files under the watched directory change.
 */
using System.Collections.Concurrent;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using ValraVan.Plugin.Abstractions;
using ValraVan.Plugin.Abstractions.Manifest;
using ValraVan.Plugin.Abstractions.Operations;
using ValraVan.Plugin.Host.Scripted;
using ValraVan.Plugin.Host.Native;
using ValraVan.Plugin.Host.Manifest;
using ValraVan.Taxonomy.Abstractions;

namespace ValraVan.Plugin.Host;

public sealed class PluginLoader : IPluginLoader, IDisposable
{
    /// <summary>
    /// Registry keyed by the Name the plugin instance reports. The OrdinalIgnoreCase comparer makes
    /// names that differ only by case collide, so loading 'Foo' after 'foo' is rejected as a
    /// duplicate.
    /// </summary>
    private readonly ConcurrentDictionary<string, LoadedPlugin> _plugins = new(StringComparer.OrdinalIgnoreCase);
    private readonly LuaSandboxOptions _sandboxOptions;
    private readonly IServiceProvider _serviceProvider;
    private readonly ManifestLoader _manifestLoader;
    private readonly IPluginApprovalStore _approvalStore;
    private readonly DriverServiceRegistry _driverRegistry;
    private readonly IPluginAuditLog _auditLog;
    /// <summary>
    /// When null, ValidateRequiredConfig rejects any manifest that marks at least one config entry
    /// as required.
    /// </summary>
    private readonly IConfiguration? _configuration;
    /// <summary>
    /// This and the next four collaborators are resolved once in the constructor and stay null when
    /// not registered. Every use goes through a null check, so a host without them still loads
    /// plugins and only skips that registration step.
    /// </summary>
    private readonly IPluginOperationRegistry? _operationRegistry;
    private readonly ValraVan.Redaction.Abstractions.IRedactionRegistry? _redactionRegistry;
    private readonly ValraVan.Plugin.Host.Manifest.IPluginRedactionScanner? _redactionScanner;
    private readonly ITaxonomyRegistry? _taxonomyRegistry;
    private readonly ValraVan.Plugin.Host.Signing.IPluginSignatureVerifier? _signatureVerifier;
    private readonly ILogger<PluginLoader> _logger;
    /// <summary>
    /// True only when the host environment name equals Development. It enables placeholder hashes
    /// in VerifyEntrypointHash and automatic approval in CheckApprovalAsync.
    /// </summary>
    private readonly bool _isDevelopment;
    /// <summary>
    /// Used only by RegisterManifest, which validates each caller-supplied manifest before storing
    /// it.
    /// </summary>
    private readonly Sandbox.PluginNamespaceGate _namespaceGate = new();
    /// <summary>
    /// Maps each native assembly loaded through a manifest to its EffectiveKey for
    /// GetEffectiveKeyForAssembly. It is a plain Dictionary, so every read and write goes through
    /// _provenanceLock.
    /// </summary>
    private readonly Dictionary<Assembly, string> _assemblyToEffectiveKey = new();
    private readonly object _provenanceLock = new();
    /// <summary>
    /// Manifests passed to RegisterManifest, kept even when no plugin of that name is loaded.
    /// GetManifest consults them after the loaded entry's own manifest.
    /// </summary>
    private readonly ConcurrentDictionary<string, PluginManifest> _manifestOverrides = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Null while hot reload is off. EnableHotReload replaces it and DisableHotReload disposes it
    /// and resets it to null.
    /// </summary>
    private FileSystemWatcher? _watcher;
    private bool _disposed;

    /// <summary>
    /// Subscribers run on a thread-pool task rather than the caller's thread. They may therefore
    /// run after the raising method has returned, and concurrently with one another.
    /// </summary>
    public event EventHandler<PluginLoaderChangedEventArgs>? PluginsChanged;

    /// <summary>
    /// Lets external callers raise the event through the same background dispatch as the loader's
    /// own changes.
    /// </summary>
    public void NotifyPluginsChanged(PluginLoaderChangeType type, string pluginName) => RaiseChanged(type, pluginName);

    private void RaiseChanged(PluginLoaderChangeType type, string pluginName)
    {
        // Copying the delegate into a local means a subscriber removed concurrently cannot turn
        // the invocation into a null call. Returning early when nobody listens avoids queuing an
        // empty task.
        var handler = PluginsChanged;
        if (handler is null) return;
        var args = new PluginLoaderChangedEventArgs { ChangeType = type, PluginName = pluginName };
        // The handler task is discarded rather than awaited, so a slow or throwing subscriber
        // cannot delay or fail the load or unload that raised it. Exceptions are logged as
        // warnings and swallowed.
        _ = Task.Run(() =>
        {
            try { handler(this, args); }
            catch (Exception ex) { _logger.LogWarning(ex, "PluginsChanged handler threw for {Plugin}", pluginName); }
        });
    }

    /// <summary>
    /// The seven required collaborators throw ArgumentNullException when null. The remaining
    /// services are looked up optionally from serviceProvider, and configuration may be omitted.
    /// </summary>
    public PluginLoader(
        LuaSandboxOptions sandboxOptions,
        IServiceProvider serviceProvider,
        ManifestLoader manifestLoader,
        IPluginApprovalStore approvalStore,
        DriverServiceRegistry driverRegistry,
        IPluginAuditLog auditLog,
        ILogger<PluginLoader> logger,
        IConfiguration? configuration = null)
    {
        _sandboxOptions = sandboxOptions ?? throw new ArgumentNullException(nameof(sandboxOptions));
        _serviceProvider = serviceProvider ?? throw new ArgumentNullException(nameof(serviceProvider));
        _manifestLoader = manifestLoader ?? throw new ArgumentNullException(nameof(manifestLoader));
        _approvalStore = approvalStore ?? throw new ArgumentNullException(nameof(approvalStore));
        _driverRegistry = driverRegistry ?? throw new ArgumentNullException(nameof(driverRegistry));
        _auditLog = auditLog ?? throw new ArgumentNullException(nameof(auditLog));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _configuration = configuration;
        // GetService returns null for an unregistered service, and the as-cast keeps that null
        // rather than throwing, so each of these fields may remain null.
        _operationRegistry = serviceProvider.GetService(typeof(IPluginOperationRegistry)) as IPluginOperationRegistry;
        _redactionRegistry = serviceProvider.GetService(typeof(ValraVan.Redaction.Abstractions.IRedactionRegistry)) as ValraVan.Redaction.Abstractions.IRedactionRegistry;
        _redactionScanner = serviceProvider.GetService(typeof(ValraVan.Plugin.Host.Manifest.IPluginRedactionScanner)) as ValraVan.Plugin.Host.Manifest.IPluginRedactionScanner;
        _taxonomyRegistry = serviceProvider.GetService(typeof(ITaxonomyRegistry)) as ITaxonomyRegistry;
        _signatureVerifier = serviceProvider.GetService(typeof(ValraVan.Plugin.Host.Signing.IPluginSignatureVerifier)) as ValraVan.Plugin.Host.Signing.IPluginSignatureVerifier;
        // A missing IHostEnvironment gives a null name, which does not equal Development, so the
        // loader then behaves as non-development.
        _isDevelopment = serviceProvider.GetService<IHostEnvironment>()?.EnvironmentName == Environments.Development;
    }

    /// <summary>
    /// Loads an assembly path directly, with no manifest, hash, signature or approval step, unlike
    /// the manifest path used by discovery. The assembly must hold exactly one concrete IPlugin
    /// type. Its instance is activated from the root provider and registered under its reported
    /// Name with a null Manifest.
    /// </summary>
    public async Task<IPlugin> LoadNativePluginAsync(string assemblyPath, CancellationToken cancellationToken = default)
    {
        // Normalising first means the existence check, the load context and the stored SourcePath
        // all use the same absolute path, for example 'plugins/a.dll' resolved against the current
        // directory.
        var fullPath = Path.GetFullPath(assemblyPath);

        if (!File.Exists(fullPath))
        {
            throw new FileNotFoundException($"Plugin assembly not found: {fullPath}", fullPath);
        }

        _logger.LogInformation("Loading native plugin from {AssemblyPath}", fullPath);

        // A fresh context per load lets this assembly be unloaded on its own. Every exit that does
        // not end in a registered plugin calls Unload on it.
        var loadContext = new PluginLoadContext(fullPath);

        try
        {
            var assembly = loadContext.LoadFromAssemblyPath(fullPath);
            // GetTypes can throw ReflectionTypeLoadException when dependencies fail to resolve.
            // That exception lands in the catch below and comes out as InvalidOperationException.
            var pluginTypes = assembly.GetTypes()
                .Where(t => typeof(IPlugin).IsAssignableFrom(t) && !t.IsAbstract && !t.IsInterface)
                .ToList();

            // With zero candidates, or with several, there is no single type to instantiate, so
            // both cases unload the context and throw.
            if (pluginTypes.Count == 0)
            {
                loadContext.Unload();
                throw new InvalidOperationException($"No IPlugin implementation found in {fullPath}");
            }

            if (pluginTypes.Count > 1)
            {
                loadContext.Unload();
                throw new InvalidOperationException($"Multiple IPlugin implementations found in {fullPath}: {string.Join(", ", pluginTypes.Select(t => t.Name))}");
            }

            // The instance has to exist before the duplicate check, because the registry key is
            // the Name it reports and not the file name.
            var pluginInstance = CreatePluginInstance(pluginTypes[0]);

            // ContainsKey gives a clear message early. The TryAdd below still handles a concurrent
            // load of the same name that slips in between the two calls.
            if (_plugins.ContainsKey(pluginInstance.Name))
            {
                loadContext.Unload();
                throw new InvalidOperationException($"Plugin '{pluginInstance.Name}' is already loaded. Use ReloadPluginAsync to replace it.");
            }

            // The context is held through a WeakReference, so the registry entry alone does not
            // keep it alive. UnloadPluginAsync and Dispose unload it only if the target can still
            // be retrieved.
            var loaded = new LoadedPlugin(
                pluginInstance,
                PluginType.Native,
                fullPath,
                DateTimeOffset.UtcNow,
                null,
                new WeakReference<PluginLoadContext>(loadContext));

            if (!_plugins.TryAdd(pluginInstance.Name, loaded))
            {
                loadContext.Unload();
                throw new InvalidOperationException($"Failed to register plugin '{pluginInstance.Name}'");
            }

            // The health result is only logged. An unhealthy plugin stays registered and is still
            // returned.
            var isHealthy = await pluginInstance.HealthCheckAsync(cancellationToken);
            _logger.LogInformation(
                "Loaded native plugin {Name} v{Version} (healthy: {IsHealthy})",
                pluginInstance.Name,
                pluginInstance.Version,
                isHealthy);

            RaiseChanged(PluginLoaderChangeType.Loaded, pluginInstance.Name);
            return pluginInstance;
        }
        catch (Exception ex) when (ex is not InvalidOperationException and not FileNotFoundException)
        {
            // The exception filter lets InvalidOperationException and FileNotFoundException pass
            // through unchanged. Any other failure is logged, the context is unloaded, and the
            // error is wrapped with the original kept as the inner exception.
            _logger.LogError(ex, "Failed to load native plugin from {AssemblyPath}", fullPath);
            loadContext.Unload();
            throw new InvalidOperationException($"Failed to load plugin: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Lua counterpart of LoadNativePluginAsync that also bypasses every manifest gate.
    /// LuaPlugin.LoadAsync runs the script under _sandboxOptions and supplies its Name, Version and
    /// SupportedOperations.
    /// </summary>
    public async Task<IPlugin> LoadScriptedPluginAsync(string scriptPath, CancellationToken cancellationToken = default)
    {
        var fullPath = Path.GetFullPath(scriptPath);

        if (!File.Exists(fullPath))
        {
            throw new FileNotFoundException($"Plugin script not found: {fullPath}", fullPath);
        }

        _logger.LogInformation("Loading scripted plugin from {ScriptPath}", fullPath);

        try
        {
            var plugin = await LuaPlugin.LoadAsync(fullPath, _sandboxOptions, _logger, cancellationToken);

            // A duplicate or failed registration disposes the freshly created LuaPlugin, because
            // no registry entry holds it.
            if (_plugins.ContainsKey(plugin.Name))
            {
                plugin.Dispose();
                throw new InvalidOperationException($"Plugin '{plugin.Name}' is already loaded. Use ReloadPluginAsync to replace it.");
            }

            // Scripted entries have no load context, so NativeContext keeps its null default.
            var loaded = new LoadedPlugin(plugin, PluginType.Scripted, fullPath, DateTimeOffset.UtcNow, null);

            if (!_plugins.TryAdd(plugin.Name, loaded))
            {
                plugin.Dispose();
                throw new InvalidOperationException($"Failed to register plugin '{plugin.Name}'");
            }

            _logger.LogInformation(
                "Loaded scripted plugin {Name} v{Version} with operations: {Operations}",
                plugin.Name,
                plugin.Version,
                string.Join(", ", plugin.SupportedOperations));

            RaiseChanged(PluginLoaderChangeType.Loaded, plugin.Name);
            return plugin;
        }
        catch (Exception ex) when (ex is not InvalidOperationException and not FileNotFoundException)
        {
            // Unlike the native path there is no context to unload here. Only the wrapping into
            // InvalidOperationException is shared.
            _logger.LogError(ex, "Failed to load scripted plugin from {ScriptPath}", fullPath);
            throw new InvalidOperationException($"Failed to load plugin: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Removes the registry entry first, so lookups stop seeing the plugin before its resources are
    /// released. Everything after that runs synchronously and the returned task is already
    /// completed. Returns false only when no entry matches the name, compared case-insensitively.
    /// </summary>
    public Task<bool> UnloadPluginAsync(string pluginName, CancellationToken cancellationToken = default)
    {
        if (!_plugins.TryRemove(pluginName, out var entry))
        {
            _logger.LogWarning("Plugin '{PluginName}' not found for unloading", pluginName);
            return Task.FromResult(false);
        }

        // Registry cleanup uses the attached manifest's Key when there is a manifest, and
        // otherwise the name the entry was looked up by.
        var operationKey = entry.Manifest?.Key ?? pluginName;
        _operationRegistry?.Unregister(operationKey);
        _redactionRegistry?.ClearPlugin(operationKey);
        _taxonomyRegistry?.Clear(operationKey);
        if (_taxonomyRegistry is not null)
        {
            _logger.LogInformation("Plugin {PluginName} taxonomy cleared on unload", pluginName);
        }

        // The plugin is disposed before its load context is unloaded, so its Dispose runs while
        // its assembly is still loaded.
        if (entry.Plugin is IDisposable disposable)
        {
            disposable.Dispose();
        }

        // AssemblyLoadContext.Unload only starts teardown, and the assembly is released once
        // nothing references it any more. That is why the log says the unload was initiated.
        if (entry.NativeContext?.TryGetTarget(out var context) == true)
        {
            context.Unload();
            _logger.LogInformation("Initiated unload for native plugin {PluginName}", pluginName);
        }

        lock (_provenanceLock)
        {
            // Removes provenance entries whose value equals either the registry name or the
            // manifest EffectiveKey, falling back to the name. The matches are materialised into a
            // list first because a Dictionary cannot be modified while it is being enumerated.
            var toRemove = _assemblyToEffectiveKey
                .Where(kvp => kvp.Value == pluginName || kvp.Value == (entry.Manifest?.EffectiveKey ?? pluginName))
                .Select(kvp => kvp.Key)
                .ToList();
            foreach (var assembly in toRemove)
                _assemblyToEffectiveKey.Remove(assembly);
        }

        _logger.LogInformation("Unloaded plugin {PluginName}", pluginName);
        RaiseChanged(PluginLoaderChangeType.Unloaded, pluginName);
        return Task.FromResult(true);
    }

    /// <summary>
    /// Picks the loader by file extension only, so a reload always goes through the manifest-free
    /// LoadNativePluginAsync or LoadScriptedPluginAsync. The unload result is ignored, so reloading
    /// a name that was not loaded simply loads the file.
    /// </summary>
    public async Task<IPlugin> ReloadPluginAsync(string pluginName, string sourcePath, CancellationToken cancellationToken = default)
    {
        _logger.LogInformation("Reloading plugin {PluginName} from {SourcePath}", pluginName, sourcePath);

        await UnloadPluginAsync(pluginName, cancellationToken);
        // The short pause gives the previous context and file handles time to release before the
        // same path is opened again. Cancellation during the wait throws and leaves the plugin
        // unloaded.
        await Task.Delay(100, cancellationToken);

        // The extension is compared lower-cased. Anything other than .dll or .lua throws
        // ArgumentException after the old plugin has already been removed.
        var extension = Path.GetExtension(sourcePath).ToLowerInvariant();
        return extension switch
        {
            ".dll" => await LoadNativePluginAsync(sourcePath, cancellationToken),
            ".lua" => await LoadScriptedPluginAsync(sourcePath, cancellationToken),
            _ => throw new ArgumentException($"Unknown plugin file type: {extension}")
        };
    }

    /// <summary>
    /// Returns how many manifests loaded successfully, or 0 without throwing when the directory is
    /// missing. Only plugin.json-driven loads are counted. The two later passes only log assemblies
    /// and scripts that have no manifest in their own directory.
    /// </summary>
    public async Task<int> DiscoverPluginsAsync(string pluginsDirectory, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        var fullPath = Path.GetFullPath(pluginsDirectory);
        if (!Directory.Exists(fullPath))
        {
            _logger.LogWarning("Plugins directory not found: {Directory}", fullPath);
            return 0;
        }

        _logger.LogInformation("Discovering plugins in {Directory} (manifest-first)", fullPath);
        var loaded = 0;

        // Phase 1 — Manifest discovery: walk every plugin.json under the directory tree.
        var manifestDiscoveredDirs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // AllDirectories also finds nested manifests, so a plugin.json inside another plugin's
        // subfolder is loaded as a separate plugin.
        var manifestFiles = Directory.GetFiles(fullPath, "plugin.json", SearchOption.AllDirectories);
        foreach (var manifestFile in manifestFiles)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // The containment check resolves each manifest path fully and confirms it lies under
            // fullPath before it is used, rather than relying on the enumeration alone.
            if (!IsWithinDirectory(manifestFile, fullPath))
            {
                _logger.LogWarning("Skipping plugin.json outside plugins directory: {Path}", manifestFile);
                continue;
            }

            var pluginDir = Path.GetDirectoryName(manifestFile)!;
            // The directory is recorded before loading. A directory whose manifest then fails a
            // gate still suppresses the missing-manifest warnings in the later passes.
            manifestDiscoveredDirs.Add(pluginDir);

            try
            {
                var success = await LoadFromManifestAsync(pluginDir, fullPath, cancellationToken);
                if (success) loaded++;
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                // OperationCanceledException is rethrown to stop discovery. Any other failure only
                // skips this plugin, so one bad manifest does not abort the rest.
                _logger.LogWarning(ex, "Skipping plugin in {Directory}: {Error}", pluginDir, ex.Message);
            }
        }

        // Phase 2 — Plugin assemblies without a manifest are reported and skipped.
        foreach (var dllPath in Directory
            .GetFiles(fullPath, "*.Plugin*.dll", SearchOption.AllDirectories)
            .Where(f =>
                !f.Contains(Path.DirectorySeparatorChar + "runtimes" + Path.DirectorySeparatorChar) &&
                !f.Contains(Path.DirectorySeparatorChar + "ref" + Path.DirectorySeparatorChar) &&
                !manifestDiscoveredDirs.Contains(Path.GetDirectoryName(f)!)))
        {
            // Matching is against the DLL's exact directory, so an assembly in a subfolder below a
            // manifest directory is still reported. Paths containing a runtimes or ref folder
            // segment are left out of the report.
            _logger.LogWarning("Skipping plugin DLL without plugin.json manifest: {Path}. All plugins must have a sibling plugin.json to pass security gates (consent, approval, trust, capability checks).", dllPath);
        }

        // Phase 2b — Lua plugins without a manifest would bypass the signing and approval
        // gates, so they are skipped explicitly with a warning.
        foreach (var scriptPath in Directory
            .GetFiles(fullPath, "*.plugin.lua", SearchOption.AllDirectories)
            .Concat(Directory.GetFiles(fullPath, "plugin.lua", SearchOption.AllDirectories))
            .Where(f => !manifestDiscoveredDirs.Contains(Path.GetDirectoryName(f)!)))
        {
            // Nothing is loaded in this pass. It only logs, and the returned count is unaffected.
            _logger.LogWarning("Skipping Lua plugin without plugin.json manifest: {Path}. All plugins must have a sibling plugin.json to pass security gates (consent, approval, trust, capability checks).", scriptPath);
        }

        _logger.LogInformation("Discovered and loaded {Count} plugins from {Directory}", loaded, fullPath);
        return loaded;
    }

    /// <summary>
    /// Loads a plugin from its manifest directory, running the full trust pipeline.
    /// </summary>
    private async Task<bool> LoadFromManifestAsync(string pluginDirectory, string pluginsRoot, CancellationToken ct)
    {
        // A null result means no manifest could be read from the directory. It is logged at debug
        // level and reported as not loaded.
        var manifest = ManifestLoader.LoadFromDirectory(pluginDirectory);
        if (manifest is null)
        {
            _logger.LogDebug("No plugin.json found in {Directory}", pluginDirectory);
            return false;
        }

        // Validate entrypoint path: reject absolute/traversal paths early
        if (!IsSafeRelativePath(manifest.Entrypoint))
        {
            // IsSafeRelativePath rejects empty, rooted and '..'-segment entrypoints before any
            // path is combined. 'bin/a.dll' passes, while '../x/a.dll' or an absolute path is
            // skipped.
            _logger.LogWarning("Plugin {Name}: entrypoint '{Entrypoint}' is not a safe relative path — skipping", manifest.Name, manifest.Entrypoint);
            return false;
        }

        // The entrypoint is resolved relative to the manifest's directory, normalised, and then
        // checked against the whole plugins root rather than only this plugin's folder.
        var entrypointPath = Path.GetFullPath(Path.Combine(pluginDirectory, manifest.Entrypoint));

        // Confirm resolved entrypoint is contained within the plugins root
        if (!IsWithinDirectory(entrypointPath, pluginsRoot))
        {
            _logger.LogWarning("Plugin {Name}: resolved entrypoint escapes plugins directory — skipping", manifest.Name);
            return false;
        }

        // The gates below run in order and stop at the first false: hash, signature, approval,
        // then configuration. An approval is therefore only looked up or auto-granted for an
        // entrypoint that already passed the hash and signature gates. Type is matched lower-cased
        // against native and scripted, and any other value returns false through LogAndSkip.
        _logger.LogInformation("Found manifest for plugin {Name} v{Version} (type={Type}, trust={TrustLevel})",
            manifest.Name, manifest.Version, manifest.Type, manifest.TrustLevel);

        // 1. Verify hash
        if (!VerifyEntrypointHash(manifest, entrypointPath)) return false;

        // 1.5. Verify publisher signature if a verifier is registered.
        if (!VerifyManifestSignature(manifest)) return false;

        // 2. Check approval gate
        if (!await CheckApprovalAsync(manifest, entrypointPath, ct)) return false;

        // 3. Check required configuration keys are present
        if (!ValidateRequiredConfig(manifest)) return false;

        // 4. Load by type via manifest-driven path
        return manifest.Type.ToLowerInvariant() switch
        {
            "native" => await LoadNativeFromManifestAsync(manifest, entrypointPath, ct),
            "scripted" => await LoadScriptedFromManifestAsync(manifest, entrypointPath, ct),
            _ => LogAndSkip(manifest, $"Unsupported plugin type '{manifest.Type}'")
        };
    }

    /// <summary>
    /// Fails when the entrypoint file is missing or its content does not match manifest.Hash. In
    /// development, a placeholder hash value skips the comparison, and the real hash is computed
    /// only to be written to the log.
    /// </summary>
    private bool VerifyEntrypointHash(PluginManifest manifest, string entrypointPath)
    {
        if (!File.Exists(entrypointPath))
        {
            _logger.LogWarning("Plugin {Name}: entrypoint not found at {Path} — skipping", manifest.Name, entrypointPath);
            return false;
        }

        if (_isDevelopment && IsPlaceholderHash(manifest.Hash.Value))
        {
            var computedHash = HashVerifier.ComputeHash(entrypointPath);
            _logger.LogWarning("Plugin {Name}: hash is a placeholder — auto-computed {Hash} (development mode)", manifest.Name, computedHash);
            return true;
        }

        if (!HashVerifier.Verify(entrypointPath, manifest.Hash))
        {
            _logger.LogError("Plugin {Name}: hash mismatch — entrypoint has been tampered with. Expected {Expected}, skipping plugin", manifest.Name, manifest.Hash.Value);
            return false;
        }

        return true;
    }

    /// <summary>
    /// With no verifier registered, this gate always passes. With one registered, only Valid
    /// passes unconditionally. NoTrustedKeys and Missing pass only when RequireSignature
    /// is false, and every other status fails.
    /// </summary>
    private bool VerifyManifestSignature(PluginManifest manifest)
    {
        if (_signatureVerifier is null) return true;

        // RequireSignature is read from the verifier itself, so the same component decides both
        // the status and whether a Missing or NoTrustedKeys result is tolerated.
        var result = _signatureVerifier.Verify(manifest);
        switch (result.Status)
        {
            case ValraVan.Plugin.Host.Signing.SignatureVerificationStatus.Valid:
                _logger.LogInformation(
                    "Plugin {Name}: signature verified against trusted key {KeyId}",
                    manifest.Name, result.MatchedKeyId);
                return true;

            case ValraVan.Plugin.Host.Signing.SignatureVerificationStatus.NoTrustedKeys:
                // No keys configured. If RequireSignature=true, this is a fail-closed error.
                if (_signatureVerifier.RequireSignature)
                {
                    _logger.LogError(
                        "Plugin {Name}: RequireSignature=true but no trusted publisher keys are configured. Refusing to load — either configure Plugins:Signing:TrustedKeys or set RequireSignature=false.",
                        manifest.Name);
                    return false;
                }
                _logger.LogDebug(
                    "Plugin {Name}: signature gate skipped — no trusted keys configured",
                    manifest.Name);
                return true;

            case ValraVan.Plugin.Host.Signing.SignatureVerificationStatus.Missing:
                if (_signatureVerifier.RequireSignature)
                {
                    _logger.LogError(
                        "Plugin {Name}: signature required but manifest has no `signature` field — refusing to load",
                        manifest.Name);
                    return false;
                }
                _logger.LogDebug(
                    "Plugin {Name}: no manifest signature (allowed; RequireSignature=false)",
                    manifest.Name);
                return true;

            // Any status not listed above fails closed. Detail is preferred for the log, and the
            // status name is used when Detail is null.
            default:
                _logger.LogError(
                    "Plugin {Name}: signature verification failed — {Detail}",
                    manifest.Name, result.Detail ?? result.Status.ToString());
                return false;
        }
    }

    /// <summary>
    /// Builds the approval hash in 'algorithm:value' form. With algorithm sha256 and value abc the
    /// string is 'sha256:abc', and for a placeholder manifest hash the value is computed from the
    /// entrypoint file.
    /// </summary>
    private async Task<bool> CheckApprovalAsync(PluginManifest manifest, string entrypointPath, CancellationToken ct)
    {
        var currentHash = IsPlaceholderHash(manifest.Hash.Value)
            ? $"{manifest.Hash.Algorithm}:{HashVerifier.ComputeHash(entrypointPath)}"
            : $"{manifest.Hash.Algorithm}:{manifest.Hash.Value}";

        // Use GetApprovalAsync which checks hash, capabilities and trust level
        PluginApproval? approval;
        // FilePluginApprovalStore gets the lookup that also receives capabilities and trust level.
        // Any other store is queried by name and the result is compared here on hash, ignoring
        // case, and on trust level.
        if (_approvalStore is FilePluginApprovalStore fileStore)
        {
            approval = await fileStore.GetApprovalAsync(
                manifest.Name, currentHash, manifest.Capabilities, manifest.TrustLevel, ct);
        }
        else
        {
            // Fallback: get by name then verify hash match manually
            approval = await _approvalStore.GetApprovalAsync(manifest.Name, ct);
            if (approval is not null &&
                (!string.Equals(approval.Hash, currentHash, StringComparison.OrdinalIgnoreCase) ||
                 approval.TrustLevel != manifest.TrustLevel))
            {
                approval = null; // Hash or trust level doesn't match — treat as unapproved
            }
        }

        // Any matching approval admits the plugin, whether or not the environment is development.
        if (approval is not null)
            return true;

        // Auto-approve in development mode
        if (_isDevelopment)
        {
            // Produces the same value as currentHash above, so the stored approval hash is in the
            // same 'algorithm:value' form that the next lookup compares against.
            var autoApprovedHash = IsPlaceholderHash(manifest.Hash.Value)
                ? HashVerifier.ComputeHash(entrypointPath)
                : manifest.Hash.Value;

            // The auto-approval is handed to the store with the manifest's name, version, trust
            // level and capabilities, marked ApprovedBy auto-development.
            await _approvalStore.ApproveAsync(new PluginApproval
            {
                Name = manifest.Name,
                Version = manifest.Version,
                Hash = $"{manifest.Hash.Algorithm}:{autoApprovedHash}",
                TrustLevel = manifest.TrustLevel,
                Capabilities = manifest.Capabilities,
                ApprovedBy = "auto-development",
                ApprovedAt = DateTime.UtcNow
            }, ct);

            _logger.LogInformation("Plugin {Name}: auto-approved in development mode", manifest.Name);
            return true;
        }

        // Outside development, a plugin with no matching approval is never loaded.
        _logger.LogWarning("Plugin {Name}: not approved — run approval workflow before loading. Skipping", manifest.Name);
        return false;
    }

    /// <summary>
    /// Only entries with Required set are enforced. A key counts as missing when its configuration
    /// value is null or empty, so a key present with an empty string fails. Without an
    /// IConfiguration, the plugin passes only if none of its entries are marked required.
    /// </summary>
    private bool ValidateRequiredConfig(PluginManifest manifest)
    {
        if (manifest.RequiredConfig is null || manifest.RequiredConfig.Count == 0)
            return true;

        if (_configuration is null)
        {
            var requiredKeys = manifest.RequiredConfig
                .Where(c => c.Required)
                .Select(c => c.Key)
                .ToList();
            if (requiredKeys.Count > 0)
            {
                _logger.LogWarning(
                    "Plugin {Name}: configuration service not available but plugin requires keys: {Keys}. Skipping",
                    manifest.Name, string.Join(", ", requiredKeys));
                return false;
            }
            return true;
        }

        // All missing keys are collected before failing, so one warning lists every one of them.
        var missing = new List<string>();
        foreach (var config in manifest.RequiredConfig)
        {
            if (config.Required && string.IsNullOrEmpty(_configuration[config.Key]))
                missing.Add(config.Key);
        }

        if (missing.Count > 0)
        {
            _logger.LogWarning("Plugin {Name}: missing required configuration keys: {Keys}. Skipping", manifest.Name, string.Join(", ", missing));
            return false;
        }
        return true;
    }

    /// <summary>
    /// Manifest-driven native load. After the same single-IPlugin rule as LoadNativePluginAsync,
    /// the instance must report the manifest's EffectiveKey (ignoring case) and exactly its Version
    /// before it is registered. Registration then feeds the provenance, operation, redaction,
    /// taxonomy and driver registries. Failures return false instead of throwing, so discovery
    /// continues with the next plugin.
    /// </summary>
    private async Task<bool> LoadNativeFromManifestAsync(PluginManifest manifest, string entrypointPath, CancellationToken ct)
    {
        var loadContext = new PluginLoadContext(entrypointPath);
        try
        {
            var assembly = loadContext.LoadFromAssemblyPath(entrypointPath);
            var pluginTypes = assembly.GetTypes()
                .Where(t => typeof(IPlugin).IsAssignableFrom(t) && !t.IsAbstract && !t.IsInterface)
                .ToList();

            if (pluginTypes.Count == 0)
            {
                loadContext.Unload();
                _logger.LogWarning("Plugin {Name}: no IPlugin implementation found in entrypoint", manifest.Name);
                return false;
            }

            if (pluginTypes.Count > 1)
            {
                loadContext.Unload();
                _logger.LogWarning("Plugin {Name}: multiple IPlugin implementations found", manifest.Name);
                return false;
            }

            // Create a broker-scoped service scope for capability-based DI
            var scope = await ResolvePluginScopeAsync(manifest.Name, ct).ConfigureAwait(false);
            // When a broker exists, the instance is activated from its per-plugin scope, so
            // constructor dependencies come from that scope. The same scope later builds the
            // driver services.
            var pluginInstance = CreatePluginInstance(pluginTypes[0], scope);

            // Verify manifest identity claim matches the actual plugin via EffectiveKey.
            // Plugin.Name stays the registry key.
            if (!string.Equals(pluginInstance.Name, manifest.EffectiveKey, StringComparison.OrdinalIgnoreCase))
            {
                loadContext.Unload();
                _logger.LogWarning(
                    "Plugin identity mismatch: manifest declares '{ManifestKey}' but plugin reports '{PluginName}' — skipping",
                    manifest.EffectiveKey, pluginInstance.Name);
                return false;
            }

            // Version must match with ordinal comparison, so '1.0' and '1.0.0' count as different.
            if (!string.Equals(pluginInstance.Version, manifest.Version, StringComparison.Ordinal))
            {
                loadContext.Unload();
                _logger.LogWarning(
                    "Plugin version mismatch: manifest declares '{ManifestVersion}' but plugin reports '{PluginVersion}' — skipping",
                    manifest.Version, pluginInstance.Version);
                return false;
            }

            if (_plugins.ContainsKey(pluginInstance.Name))
            {
                loadContext.Unload();
                _logger.LogWarning("Plugin {Name}: already loaded — skipping duplicate", manifest.Name);
                return false;
            }

            var loaded = new LoadedPlugin(
                pluginInstance, PluginType.Native, entrypointPath, DateTimeOffset.UtcNow,
                manifest, new WeakReference<PluginLoadContext>(loadContext));

            // If a concurrent load won the race for this name, this context is unloaded and the
            // existing entry is kept.
            if (!_plugins.TryAdd(pluginInstance.Name, loaded))
            {
                loadContext.Unload();
                return false;
            }

            // Track assembly → effective key mapping for ingestion attribution.
            lock (_provenanceLock)
            {
                // Indexer assignment overwrites any earlier mapping for the same Assembly object.
                _assemblyToEffectiveKey[assembly] = manifest.EffectiveKey;
            }

            // A null OperationCategories is registered as an empty collection.
            _operationRegistry?.Register(manifest.EffectiveKey, pluginInstance, manifest.OperationCategories ?? []);

            // Scan the plugin assembly for redaction rules and register them.
            // Scanning failure must never block plugin activation.
            if (_redactionRegistry is not null)
            {
                var scanKey = manifest.EffectiveKey;
                try
                {
                    // With no scanner registered this yields no rules, but the credentialFields
                    // registration after the catch still runs.
                    var rules = _redactionScanner?.Scan(assembly, scanKey)
                                ?? Array.Empty<ValraVan.Redaction.Abstractions.RedactionRule>();
                    // Each rule is registered under the PluginKey the scanner put on it, which was
                    // given scanKey as input.
                    foreach (var rule in rules)
                        _redactionRegistry.RegisterProperty(rule.PluginKey, rule.PropertyPath, rule.Kind, rule.Category);
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex,
                        "Plugin {Name}: assembly redaction scanning failed — continuing with manifest-declared rules only",
                        manifest.Name);
                }

                // Also register MustRedact rules from manifest credentialFields[].
                RegisterCredentialFieldRedaction(manifest, scanKey);
            }

            // Register manifest-declared taxonomy, keyed by the effective key.
            if (_taxonomyRegistry is not null && manifest.Taxonomy is { Count: > 0 })
            {
                // Taxonomy is registered only when it has at least one canonical entry. The log
                // counts canonicals as dictionary entries and terms as the sum of each entry's
                // count, so {a:[x,y], b:[z]} logs 2 canonicals and 3 terms.
                _taxonomyRegistry.RegisterFromManifest(manifest.EffectiveKey, manifest.Taxonomy);
                _logger.LogInformation(
                    "Plugin {Name} registered taxonomy: {CanonicalCount} canonicals, {TermCount} total terms",
                    manifest.Name, manifest.Taxonomy.Count, manifest.Taxonomy.Sum(kv => kv.Value.Count));
            }

            // The health check runs after every registration. Its result is only logged, and an
            // unhealthy plugin stays active.
            var isHealthy = await pluginInstance.HealthCheckAsync(ct);
            _logger.LogInformation(
                "Loaded native plugin {Name} v{Version} via manifest (healthy: {IsHealthy})",
                pluginInstance.Name, pluginInstance.Version, isHealthy);

            // Register driver services with fallback decoration if declared
            if (manifest.Provides is { Count: > 0 })
            {
                // Driver services are built from the same scope as the plugin instance.
                RegisterDriverServices(manifest, assembly, scope);
            }

            return true;
        }
        catch (Exception ex)
        {
            // Looks for a registry entry created with this load context, matched by reference on
            // the weak target. Only when this call actually removes that entry does it also clear
            // operation, redaction and taxonomy registrations under EffectiveKey. A failure before
            // TryAdd finds no such entry.
            _logger.LogWarning(ex, "Plugin {Name}: failed to load native entrypoint", manifest.Name);
            foreach (var kvp in _plugins.Where(p => p.Value.NativeContext?.TryGetTarget(out var c) == true && ReferenceEquals(c, loadContext)).ToList())
            {
                // What this load registered under the effective key goes with the map entry.
                if (!_plugins.TryRemove(kvp)) continue;
                _operationRegistry?.Unregister(manifest.EffectiveKey);
                _redactionRegistry?.ClearPlugin(manifest.EffectiveKey);
                _taxonomyRegistry?.Clear(manifest.EffectiveKey);
            }
            // The context is unloaded in every failure case, whether or not an entry was found and
            // removed.
            loadContext.Unload();
            return false;
        }
    }

    /// <summary>
    /// Scripted counterpart of the native manifest load, with the same identity, version and
    /// duplicate checks, and it disposes the LuaPlugin on each rejection. It uses no broker scope,
    /// provenance mapping or driver registration. Redaction comes only from the manifest's
    /// credentialFields, since there is no assembly to scan.
    /// </summary>
    private async Task<bool> LoadScriptedFromManifestAsync(PluginManifest manifest, string entrypointPath, CancellationToken ct)
    {
        try
        {
            var plugin = await LuaPlugin.LoadAsync(entrypointPath, _sandboxOptions, _logger, ct);

            if (!string.Equals(plugin.Name, manifest.EffectiveKey, StringComparison.OrdinalIgnoreCase))
            {
                plugin.Dispose();
                _logger.LogWarning(
                    "Plugin identity mismatch: manifest declares '{ManifestKey}' but plugin reports '{PluginName}' — skipping",
                    manifest.EffectiveKey, plugin.Name);
                return false;
            }

            if (!string.Equals(plugin.Version, manifest.Version, StringComparison.Ordinal))
            {
                plugin.Dispose();
                _logger.LogWarning(
                    "Plugin version mismatch: manifest declares '{ManifestVersion}' but plugin reports '{PluginVersion}' — skipping",
                    manifest.Version, plugin.Version);
                return false;
            }

            // The duplicate check uses the name the script reports, which has just been matched
            // against EffectiveKey.
            if (_plugins.ContainsKey(plugin.Name))
            {
                plugin.Dispose();
                _logger.LogWarning("Plugin {Name}: already loaded — skipping duplicate", manifest.Name);
                return false;
            }

            var loaded = new LoadedPlugin(plugin, PluginType.Scripted, entrypointPath, DateTimeOffset.UtcNow, manifest);

            if (!_plugins.TryAdd(plugin.Name, loaded))
            {
                plugin.Dispose();
                return false;
            }

            // Register OperationCategories from manifest using EffectiveKey.
            _operationRegistry?.Register(manifest.EffectiveKey, plugin, manifest.OperationCategories ?? []);

            // Register manifest-declared taxonomy for scripted plugins as well.
            if (_taxonomyRegistry is not null && manifest.Taxonomy is { Count: > 0 })
            {
                // Same taxonomy rule as the native path: registered under EffectiveKey only when
                // there is at least one canonical entry.
                _taxonomyRegistry.RegisterFromManifest(manifest.EffectiveKey, manifest.Taxonomy);
                _logger.LogInformation(
                    "Plugin {Name} registered taxonomy: {CanonicalCount} canonicals, {TermCount} total terms",
                    manifest.Name, manifest.Taxonomy.Count, manifest.Taxonomy.Sum(kv => kv.Value.Count));
            }

            // Scripted plugins declare credentials via manifest.credentialFields[]; register those
            // fields as MustRedact rules.
            if (_redactionRegistry is not null)
            {
                RegisterCredentialFieldRedaction(manifest, manifest.EffectiveKey);
            }

            _logger.LogInformation(
                "Loaded scripted plugin {Name} v{Version} via manifest (operations: {Operations})",
                plugin.Name, plugin.Version, string.Join(", ", plugin.SupportedOperations));

            return true;
        }
        catch (Exception ex)
        {
            // Any exception from loading or registering is logged and reported as a failed load,
            // so the caller keeps going.
            _logger.LogWarning(ex, "Plugin {Name}: failed to load scripted entrypoint", manifest.Name);
            return false;
        }
    }

    /// <summary>
    /// Registers every <see cref="CredentialFieldEntry"/> declared in the manifest as a
    /// MustRedact rule in the "credential" category.
    /// </summary>
    private void RegisterCredentialFieldRedaction(PluginManifest manifest, string pluginKey)
    {
        // Nothing is registered without a redaction registry or with an empty or null
        // credentialFields list.
        if (_redactionRegistry is null || manifest.CredentialFields is not { Count: > 0 })
            return;

        try
        {
            foreach (var field in manifest.CredentialFields)
            {
                // Blank keys are skipped rather than registered as rules on an empty property
                // path.
                if (string.IsNullOrWhiteSpace(field.Key)) continue;
                _redactionRegistry.RegisterProperty(pluginKey, field.Key, ValraVan.Redaction.Abstractions.RedactionKind.Must, "credential");
            }
            _logger.LogInformation(
                "Plugin {Plugin}: registered {Count} MustRedact rules from manifest credentialFields[]",
                pluginKey, manifest.CredentialFields.Count);
        }
        catch (Exception ex)
        {
            // Errors are logged and swallowed so the plugin still loads. Rules registered before
            // the failure stay in place.
            _logger.LogWarning(ex,
                "Plugin {Plugin}: manifest credential redaction registration failed — credentials may not be masked in pipeline output",
                pluginKey);
        }
    }

    /// <summary>
    /// Each provision name must be a key in AllowedDriverServices.ServiceTypes. The plugin assembly
    /// must export exactly one concrete type implementing that service, which is built from the
    /// plugin scope, optionally wrapped over the host's own implementation, and registered under
    /// manifest.Name. Each provision fails on its own and only logs.
    /// </summary>
    private void RegisterDriverServices(PluginManifest manifest, Assembly assembly, IServiceProvider scope)
    {
        foreach (var provision in manifest.Provides)
        {
            if (!AllowedDriverServices.ServiceTypes.TryGetValue(provision.Service, out var serviceType))
            {
                _logger.LogWarning("Plugin {Name}: unknown driver service '{Service}' — skipping", manifest.Name, provision.Service);
                continue;
            }

            // Find the concrete implementation in the plugin assembly
            var implType = assembly.GetExportedTypes()
                .Where(t => serviceType.IsAssignableFrom(t) && !t.IsAbstract && !t.IsInterface)
                .ToList();

            if (implType.Count == 0)
            {
                _logger.LogWarning("Plugin {Name}: declares provision for '{Service}' but no implementation of {Interface} found in assembly — skipping",
                    manifest.Name, provision.Service, serviceType.Name);
                continue;
            }

            if (implType.Count > 1)
            {
                _logger.LogError(
                    "Plugin {Name}: multiple implementations of {Interface} found ({Types}) — skipping ambiguous service '{Service}'",
                    manifest.Name, serviceType.Name, string.Join(", ", implType.Select(t => t.Name)), provision.Service);
                continue;
            }

            var concreteType = implType[0];

            try
            {
                var instance = ActivatorUtilities.CreateInstance(scope, concreteType);

                if (provision.Fallback)
                {
                    // The fallback is resolved from the root provider, not the plugin scope, so it
                    // is the host's own registration of the service type.
                    var fallback = _serviceProvider.GetService(serviceType);
                    if (fallback is not null)
                    {
                        // The registry receives the decorator in place of the plugin's instance.
                        instance = CreateFallbackDecorator(serviceType, instance, fallback, manifest.Name);
                    }
                    else
                    {
                        _logger.LogDebug("Plugin {Name}: no default implementation for '{Service}' to fall back to — registering without fallback", manifest.Name, provision.Service);
                    }
                }

                _driverRegistry.Register(manifest.Name, provision, instance);
                _logger.LogInformation("Plugin {Name}: registered driver for '{Service}' (priority={Priority}, fallback={Fallback})",
                    manifest.Name, provision.Service, provision.Priority, provision.Fallback);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Plugin {Name}: failed to construct implementation for '{Service}' — skipping", manifest.Name, provision.Service);
            }
        }
    }

    /// <summary>
    /// MakeGenericType closes FallbackServiceDecorator over the runtime service type. Its public
    /// static Create is then invoked with primary, fallback, plugin name, logger and audit log in
    /// that order. If Invoke throws, RegisterDriverServices catches and logs the error for that
    /// provision.
    /// </summary>
    private object CreateFallbackDecorator(Type serviceType, object primary, object fallback, string pluginName)
    {
        // Create typed FallbackServiceDecorator<TService> using reflection
        var decoratorType = typeof(FallbackServiceDecorator<>).MakeGenericType(serviceType);
        var create = decoratorType.GetMethod("Create", BindingFlags.Static | BindingFlags.Public)!;
        return create.Invoke(null, [primary, fallback, pluginName, _logger, _auditLog])!;
    }


    /// <summary>
    /// Returns the DI scope to use for plugin construction.
    /// Prefers a broker-designated per-plugin scope for capability enforcement;
    /// falls back to root provider when no broker is registered.
    /// </summary>
    private async Task<IServiceProvider> ResolvePluginScopeAsync(string pluginName, CancellationToken ct)
    {
        var broker = _serviceProvider.GetService<IPluginServiceBroker>();

        // The concrete broker preloads per-plugin capabilities before creating the scope.
        if (broker is PluginServiceBroker concreteBroker)
        {
            _logger.LogDebug("Plugin {Name}: using broker-scoped DI", pluginName);
            // Preloading is awaited before CreatePluginScope, so the scope is created after this
            // plugin's capabilities are loaded.
            await concreteBroker.PreloadCapabilitiesAsync(pluginName, ct).ConfigureAwait(false);
            return concreteBroker.CreatePluginScope(pluginName);
        }

        // Alternative broker implementations
        if (broker is not null)
        {
            _logger.LogDebug("Plugin {Name}: using broker-scoped DI", pluginName);
            // Broker implementations other than PluginServiceBroker get no preload step.
            return broker.CreatePluginScope(pluginName);
        }

        // Without a broker, plugins are activated from the root service provider.
        return _serviceProvider;
    }

    /// <summary>
    /// Recognises two sentinel hash values, ignoring case. VerifyEntrypointHash and
    /// CheckApprovalAsync both use it to decide when to compute the hash from the file.
    /// </summary>
    private static bool IsPlaceholderHash(string hashValue) =>
        string.Equals(hashValue, "placeholder", StringComparison.OrdinalIgnoreCase) ||
        string.Equals(hashValue, "COMPUTE_AT_BUILD", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Returns false so it can serve as a switch arm in the bool-valued dispatch of
    /// LoadFromManifestAsync.
    /// </summary>
    private bool LogAndSkip(PluginManifest manifest, string reason)
    {
        _logger.LogWarning("Plugin {Name}: {Reason} — skipping", manifest.Name, reason);
        return false;
    }

    /// <summary>
    /// Validates that a relative manifest path does not contain path traversal sequences.
    /// </summary>
    private static bool IsSafeRelativePath(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return false;
        // Splitting on both separators rejects '..\\x' and '../x' alike. Segments such as '...' or
        // 'a..b' are allowed.
        if (Path.IsPathRooted(path)) return false;
        // Reject any segment that is ".."
        return !path.Split('/', '\\').Any(s => s == "..");
    }

    /// <summary>
    /// Returns true when <paramref name="candidatePath"/> resolves to a location inside
    /// <paramref name="directory"/> after full path normalisation.
    /// </summary>
    private static bool IsWithinDirectory(string candidatePath, string directory)
    {
        var normalised = Path.GetFullPath(candidatePath);
        var normalizedDir = Path.GetFullPath(directory);
        // The trailing separator stops prefix matches on sibling names: '/plugins-old/a.dll' does
        // not start with '/plugins/'. The directory path on its own also fails, because it lacks
        // the trailing separator.
        if (!normalizedDir.EndsWith(Path.DirectorySeparatorChar))
            normalizedDir += Path.DirectorySeparatorChar;
        return normalised.StartsWith(normalizedDir, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Walks up from the file's directory to the nearest folder holding a plugin.json. It returns
    /// null once the candidate manifest would lie outside root, so for root/a/b/x.dll it checks
    /// root/a/b, root/a and root, then stops at root's parent.
    /// </summary>
    private static string? FindManifestDirectory(string filePath, string root)
    {
        var dir = Path.GetDirectoryName(Path.GetFullPath(filePath));
        while (!string.IsNullOrEmpty(dir))
        {
            var manifestPath = Path.Combine(dir, "plugin.json");
            if (!IsWithinDirectory(manifestPath, root)) return null;
            if (File.Exists(manifestPath)) return dir;
            dir = Path.GetDirectoryName(dir);
        }
        return null;
    }

    /// <summary>
    /// Tries ActivatorUtilities with the given scope or the root provider. If that throws,
    /// including the failed-cast case, it logs a warning and retries with the public parameterless
    /// constructor. A plugin needing unavailable services therefore surfaces Activator's exception
    /// rather than the DI one.
    /// </summary>
    private IPlugin CreatePluginInstance(Type pluginType, IServiceProvider? scope = null)
    {
        var provider = scope ?? _serviceProvider;
        try
        {
            return ActivatorUtilities.CreateInstance(provider, pluginType) as IPlugin
                   ?? throw new InvalidOperationException($"Failed to cast {pluginType.Name} to IPlugin");
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "DI activation failed for {PluginType}, trying parameterless constructor", pluginType.Name);
            return Activator.CreateInstance(pluginType) as IPlugin
                   ?? throw new InvalidOperationException($"Failed to create instance of {pluginType.Name}");
        }
    }

    /// <summary>
    /// Snapshot of the registry at call time. The stored path goes to SourcePath for scripted
    /// entries and to AssemblyPath for native ones, leaving the other field null.
    /// </summary>
    public IReadOnlyList<PluginMetadata> GetLoadedPlugins() =>
        _plugins.Values.Select(e => new PluginMetadata
        {
            Name = e.Plugin.Name,
            Description = e.Plugin.Description,
            Version = e.Plugin.Version,
            Type = e.Type,
            SupportedOperations = e.Plugin.SupportedOperations,
            DefaultScope = e.Plugin.DefaultScope,
            SourcePath = e.Type == PluginType.Scripted ? e.SourcePath : null,
            AssemblyPath = e.Type == PluginType.Native ? e.SourcePath : null,
            LoadedAt = e.LoadedAt
        }).ToList();

    /// <summary>
    /// Name lookup ignores case, like every registry operation.
    /// </summary>
    public IPlugin? GetPlugin(string name) =>
        _plugins.TryGetValue(name, out var entry) ? entry.Plugin : null;

    public bool HasPlugin(string name) => _plugins.ContainsKey(name);

    /// <summary>
    /// Returns the effective plugin key for the given assembly.
    /// Used by the ingestion layer to attribute events to a specific plugin key.
    /// </summary>
    public string? GetEffectiveKeyForAssembly(Assembly assembly)
    {
        if (assembly is null) return null;
        // Only assemblies loaded through the manifest native path are recorded. Any other assembly
        // returns null.
        lock (_provenanceLock)
            return _assemblyToEffectiveKey.TryGetValue(assembly, out var key) ? key : null;
    }

    /// <summary>
    /// Returns the parsed <see cref="PluginManifest"/> for the named plugin, falling back to a
    /// manifest registered via <see cref="RegisterManifest"/>, or <c>null</c> when none is known.
    /// </summary>
    public PluginManifest? GetManifest(string pluginName)
    {
        if (_plugins.TryGetValue(pluginName, out var entry) && entry.Manifest is not null)
            return entry.Manifest;
        // On a miss, TryGetValue leaves overridden null, which is then returned.
        _manifestOverrides.TryGetValue(pluginName, out var overridden);
        return overridden;
    }

    /// <summary>
    /// Caller-driven manifest registration. The manifest is attached to the loaded plugin
    /// entry when one exists and is always stored on a separate override map consulted by
    /// <see cref="GetManifest"/>.
    /// </summary>
    public void RegisterManifest(string pluginName, PluginManifest manifest)
    {
        // Fail fast if a manifest declares an invalid plugin namespace.
        _namespaceGate.Validate(manifest);

        // The record is copied with the new manifest through a with expression and written back
        // under the same name.
        if (_plugins.TryGetValue(pluginName, out var entry))
        {
            _plugins[pluginName] = entry with { Manifest = manifest };
        }
        // The override is stored whether or not a plugin of that name is currently loaded.
        _manifestOverrides[pluginName] = manifest;

        // Register manifest-declared taxonomy, keyed by the effective key.
        if (_taxonomyRegistry is not null && manifest.Taxonomy is { Count: > 0 })
        {
            // Taxonomy is registered under the manifest's EffectiveKey, which need not equal
            // pluginName.
            _taxonomyRegistry.RegisterFromManifest(manifest.EffectiveKey, manifest.Taxonomy);
            _logger.LogInformation(
                "Plugin {Name} registered taxonomy via manifest registration: {CanonicalCount} canonicals, {TermCount} total terms",
                pluginName, manifest.Taxonomy.Count, manifest.Taxonomy.Sum(kv => kv.Value.Count));
        }

        // Surface the state transition on the change event.
        RaiseChanged(PluginLoaderChangeType.ManifestRegistered, pluginName);
    }

    /// <summary>
    /// Disables any existing watcher first, so at most one is active. Only Changed and Created are
    /// subscribed, so deletions and renames start no reload.
    /// </summary>
    public void EnableHotReload(string pluginsDirectory)
    {
        DisableHotReload();

        var fullPath = Path.GetFullPath(pluginsDirectory);
        if (!Directory.Exists(fullPath))
        {
            _logger.LogWarning("Cannot enable hot-reload: directory not found: {Directory}", fullPath);
            return;
        }

        _watcher = new FileSystemWatcher(fullPath)
        {
            NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite,
            IncludeSubdirectories = true,
            Filter = "*.*",
            EnableRaisingEvents = true
        };

        _watcher.Changed += OnPluginFileChanged;
        _watcher.Created += OnPluginFileChanged;

        _logger.LogInformation("Hot-reload enabled for {Directory}", fullPath);
    }

    /// <summary>
    /// Stops raising events before unsubscribing and disposing. Handler tasks already queued on the
    /// thread pool keep running.
    /// </summary>
    public void DisableHotReload()
    {
        if (_watcher is not null)
        {
            _watcher.EnableRaisingEvents = false;
            _watcher.Changed -= OnPluginFileChanged;
            _watcher.Created -= OnPluginFileChanged;
            _watcher.Dispose();
            _watcher = null;
            _logger.LogInformation("Hot-reload disabled");
        }
    }

    private void OnPluginFileChanged(object sender, FileSystemEventArgs e)
    {
        var extension = Path.GetExtension(e.FullPath).ToLowerInvariant();
        // Events pass only for .dll or .lua extensions or a file named plugin.json, with the name
        // compared ignoring case.
        if (extension != ".dll" && extension != ".lua" && e.Name?.Equals("plugin.json", StringComparison.OrdinalIgnoreCase) == false)
            return;

        // Validate the changed file is within the watched directory
        var changedFullPath = Path.GetFullPath(e.FullPath);
        var watchedDir = Path.GetFullPath(_watcher?.Path ?? "");
        // GetRelativePath gives a '..'-prefixed or rooted result when the file lies outside
        // watchedDir. For example, a file on another drive gives a rooted path.
        var relative = Path.GetRelativePath(watchedDir, changedFullPath);
        if (relative.StartsWith("..", StringComparison.Ordinal) || Path.IsPathRooted(relative))
        {
            _logger.LogWarning("Hot-reload blocked: file {Path} is outside plugins directory", e.FullPath);
            return;
        }

        _ = Task.Run(async () =>
        {
            try
            {
                // The 500 ms delay lets a burst of Changed events from one write settle before the
                // file is read. Each event still runs its own task.
                await Task.Delay(500);

                // Matches entries whose stored SourcePath equals the event's FullPath, ignoring
                // case.
                var existing = _plugins.Values.FirstOrDefault(p =>
                    p.SourcePath.Equals(e.FullPath, StringComparison.OrdinalIgnoreCase));

                if (existing is not null)
                {
                    _logger.LogInformation("Hot-reloading plugin {Name} due to file change", existing.Plugin.Name);
                    if (existing.Manifest is not null)
                    {
                        // The manifest directory is looked up before unloading, but the unload
                        // happens either way. If no plugin.json is found, the plugin stays
                        // unloaded.
                        var manifestDir = FindManifestDirectory(changedFullPath, watchedDir);
                        await UnloadPluginAsync(existing.Plugin.Name);
                        await Task.Delay(100);
                        if (manifestDir is null)
                        {
                            _logger.LogWarning("Hot-reload skipped for {Path}: plugin.json manifest not found", e.FullPath);
                            return;
                        }
                        // Reloading reruns every manifest gate with no cancellation. The result is
                        // ignored, so a failed gate leaves the plugin unloaded.
                        await LoadFromManifestAsync(manifestDir, watchedDir, CancellationToken.None);
                    }
                    else
                    {
                        await ReloadPluginAsync(existing.Plugin.Name, e.FullPath);
                    }
                }
                else if (e.ChangeType == WatcherChangeTypes.Created)
                {
                    // Only Created events for files no loaded plugin owns can trigger a fresh
                    // load. Changed events for such files are ignored.
                    var manifestDir = FindManifestDirectory(changedFullPath, watchedDir);
                    if (manifestDir is null)
                    {
                        _logger.LogWarning("Hot-reload skipped for {Path}: no plugin.json manifest. All plugins must have a plugin.json to pass security gates (consent, approval, trust, capability checks).", e.FullPath);
                        return;
                    }
                    await LoadFromManifestAsync(manifestDir, watchedDir, CancellationToken.None);
                }
            }
            catch (Exception ex)
            {
                // Errors in the background task are only logged, because nothing awaits it.
                _logger.LogError(ex, "Hot-reload failed for {FilePath}", e.FullPath);
            }
        });
    }

    /// <summary>
    /// Guarded by _disposed, so a second call does nothing. The watcher is stopped first so no new
    /// file events arrive, then each plugin is removed, disposed and its context unloaded.
    /// Per-plugin errors are logged so one failure does not stop the rest. Unlike UnloadPluginAsync
    /// it clears no operation, redaction or taxonomy registrations and raises no PluginsChanged
    /// events.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;

        DisableHotReload();

        // Keys are copied to a list before iterating, and TryRemove tolerates an entry that
        // disappeared in the meantime.
        foreach (var name in _plugins.Keys.ToList())
        {
            try
            {
                if (_plugins.TryRemove(name, out var entry))
                {
                    if (entry.Plugin is IDisposable disposable)
                        disposable.Dispose();

                    if (entry.NativeContext?.TryGetTarget(out var ctx) == true)
                        ctx.Unload();
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Error unloading plugin {PluginName} during dispose", name);
            }
        }
    }

    /// <summary>
    /// Registry entry. SourcePath is the full path the plugin was loaded from. Manifest is null for
    /// direct loads until RegisterManifest attaches one, and NativeContext is set only for native
    /// loads.
    /// </summary>
    private sealed record LoadedPlugin(
        IPlugin Plugin,
        PluginType Type,
        string SourcePath,
        DateTimeOffset LoadedAt,
        PluginManifest? Manifest,
        WeakReference<PluginLoadContext>? NativeContext = null);
}
