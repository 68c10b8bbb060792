using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using ValraVan.Plugin.Abstractions;
using ValraVan.SharedKernel;
using Microsoft.Extensions.Logging;
using MoonSharp.Interpreter;

namespace ValraVan.Plugin.Host.Scripted;

/// <summary>
/// A plugin backed by an embedded Lua script (MoonSharp).
/// <para>
/// The plugin author supplies a <c>.lua</c> file that conforms to the contract
/// documented at <c>/docs/plugins/lua-plugin-guide.md</c>. The Lua script must
/// return a table containing:
/// <list type="bullet">
/// <item><c>name</c> — stable identifier (lowercase, hyphenated)</item>
/// <item><c>description</c> — human-readable one-liner</item>
/// <item><c>version</c> — semver string</item>
/// <item><c>operations</c> — array of supported operation strings</item>
/// <item><c>defaultScope</c> — global | tenant | project | user</item>
/// <item><c>execute(operation, context, parameters)</c> — returns a result table</item>
/// </list>
/// Optional: <c>healthCheck()</c> returns a boolean.
/// </para>
/// <para>
/// The Lua runtime is a sandbox-hardened <see cref="Script"/>: constrained core
/// modules (no os system / io / debug / load gateways unless enabled), a
/// bounded module source loader, instruction / result-size / nesting limits,
/// and inbound/outbound JSON results.
/// </para>
/// </summary>
public sealed class LuaPlugin : IPlugin, IDisposable
{
    private readonly Script _script;
    private readonly Table _pluginTable;
    private readonly LuaSandboxOptions _options;
    private readonly ILogger _logger;
    private readonly SemaphoreSlim _executionGuard = new(1, 1);
    private readonly string _sourcePath;
    private bool _disposed;

    // ── IPlugin metadata (sourced from the Lua table) ────────────────────

    public string Name { get; }
    public string Description { get; }
    public string Version { get; }
    public PluginType Type => PluginType.Scripted;
    public IReadOnlyList<PluginOperation> SupportedOperations { get; }
    public Scope DefaultScope { get; }

    /// <summary>Path of the script file this plugin was loaded from.</summary>
    public string SourcePath => _sourcePath;

    /// <summary>
    /// Maximum Lua value-nesting depth for result marshalling. Tables nested
    /// past this depth are rejected with <c>RESULT_TOO_DEEP</c> instead of
    /// serialized, so a cyclic or pathologically-deep table can never overflow
    /// the process stack. 64 comfortably exceeds any real result structure
    /// while cutting off a cycle quickly. Scalars at the boundary depth still
    /// serialize; only further <i>table</i> nesting is rejected.
    /// </summary>
    private const int MaxMarshalDepth = 64;

    /// <summary>
    /// Outcome of a single instruction-budgeted coroutine resume.
    /// </summary>
    private enum GuardedOutcome
    {
        Completed,
        InstructionLimit
    }

    /// <summary>
    /// Raised while outbound marshalling rejects a Lua value (cycle / depth /
    /// size). Caught by the execute catch-ladder and surfaced as a structured
    /// failure carrying <see cref="Code"/>.
    /// </summary>
    private sealed class LuaMarshalException : Exception
    {
        public string Code { get; }
        public LuaMarshalException(string code, string message) : base(message)
        {
            Code = code;
        }
    }

    private LuaPlugin(
        Script script,
        Table pluginTable,
        LuaSandboxOptions options,
        ILogger logger,
        string sourcePath,
        string name,
        string description,
        string version,
        IReadOnlyList<PluginOperation> operations,
        Scope defaultScope)
    {
        _script = script;
        _pluginTable = pluginTable;
        _options = options;
        _logger = logger;
        _sourcePath = sourcePath;
        Name = name;
        Description = description;
        Version = version;
        SupportedOperations = operations;
        DefaultScope = defaultScope;
    }

    /// <summary>
    /// Loads a Lua plugin from a file path.
    /// </summary>
    /// <param name="scriptPath">Absolute path to the .lua file.</param>
    /// <param name="options">Sandbox configuration.</param>
    /// <param name="logger">Logger for diagnostic output.</param>
    /// <returns>A fully initialised <see cref="LuaPlugin"/>.</returns>
    /// <exception cref="FileNotFoundException">Script file does not exist.</exception>
    /// <exception cref="InvalidOperationException">Script does not conform to the plugin contract.</exception>
    public static LuaPlugin Load(
        string scriptPath,
        LuaSandboxOptions options,
        ILogger logger)
    {
        if (!File.Exists(scriptPath))
        {
            throw new FileNotFoundException(
                $"Lua plugin script not found: {scriptPath}", scriptPath);
        }

        var scriptCode = File.ReadAllText(scriptPath);
        return LoadFromSource(scriptPath, scriptCode, options, logger);
    }

    /// <summary>
    /// Asynchronously loads a Lua plugin from a file path.
    /// </summary>
    public static async Task<LuaPlugin> LoadAsync(
        string scriptPath,
        LuaSandboxOptions options,
        ILogger logger,
        System.Threading.CancellationToken cancellationToken = default)
    {
        if (!File.Exists(scriptPath))
        {
            throw new FileNotFoundException(
                $"Lua plugin script not found: {scriptPath}", scriptPath);
        }

        var scriptCode = await File.ReadAllTextAsync(scriptPath, cancellationToken);
        return LoadFromSource(scriptPath, scriptCode, options, logger);
    }

    private static LuaPlugin LoadFromSource(
        string scriptPath,
        string scriptCode,
        LuaSandboxOptions options,
        ILogger logger)
    {
        var pluginLabel = Path.GetFileNameWithoutExtension(scriptPath);
        var script = CreateSandboxedScript(options, logger, pluginLabel);

        // The script's top-level chunk runs here once, outside the instruction-budgeted coroutine
        // and the execution guard.
        var result = script.DoString(scriptCode, codeFriendlyName: Path.GetFileName(scriptPath));

        // The contract requires the chunk to return the plugin table. Anything else, including
        // nil, stops the load.
        if (result.Type != DataType.Table)
        {
            throw new InvalidOperationException(
                $"Lua plugin must return a table, got {result.Type}. " +
                "Ensure script ends with 'return { name = ..., execute = ... }'");
        }

        var pluginTable = result.Table;
        var name = GetRequiredString(pluginTable, "name", scriptPath);
        // Description and version are optional. A non-string value reads as null and takes the
        // default.
        var description = pluginTable.Get("description").String ?? "";
        var version = pluginTable.Get("version").String ?? "1.0.0";
        var operations = ParseOperations(pluginTable, scriptPath);
        // A missing defaultScope, or any value outside the four names, falls back to User.
        var defaultScope = ParseScope(pluginTable.Get("defaultScope").String ?? "user");

        // The presence of execute is checked only after name and operations, so those errors are
        // reported first.
        if (pluginTable.Get("execute").Type != DataType.Function)
        {
            throw new InvalidOperationException(
                $"Lua plugin '{name}' must define an 'execute' function");
        }

        logger.LogInformation(
            "Loaded Lua plugin '{Name}' v{Version} from {Path} with operations: {Operations}",
            name, version, scriptPath, string.Join(", ", operations));

        return new LuaPlugin(
            script, pluginTable, options, logger, scriptPath,
            name, description, version, operations, defaultScope);
    }

    // ── IPlugin.ExecuteAsync ─────────────────────────────────────────────

    /// <summary>
    /// Executes the Lua plugin's <c>execute</c> function.
    /// <para>
    /// Enforces a hard execution timeout by running the Lua call inside an
    /// instruction-budgeted coroutine and racing it against a task with a
    /// cancellation token. If the timeout elapses, the <see cref="PluginResult"/>
    /// returns a timeout error; the instruction guard still bounds the runaway
    /// coroutine.
    /// </para>
    /// </summary>
    public async Task<PluginResult> ExecuteAsync(
        PluginRequest request,
        System.Threading.CancellationToken cancellationToken = default)
    {
        var sw = Stopwatch.StartNew();
        try
        {
            // Link caller cancellation and internal timeout.
            using var linkedCts = System.Threading.CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // A per-request timeout takes precedence over the sandbox default.
            var timeout = request.Timeout ?? _options.ExecutionTimeout;

            // The operation is passed to Lua as the lowercase enum name. For example, an operation
            // named Get arrives as "get".
            var operationStr = request.Operation.ToString().ToLowerInvariant();
            var contextTable = CreateContextTable(request.Context);
            var parametersTable = CreateParametersTable(request.Parameters);

            // Suppress Lua print output
            _script.Options.DebugPrint = _ => { };

            DynValue? result = null;
            var instructionLimitHit = false;
            var executeFunc = _pluginTable.Get("execute");

            // Serialize execution. The Lua runtime is a single MoonSharp
            // Script; only one Execute/HealthCheck call runs on it at a time.
            if (!await _executionGuard.WaitAsync(TimeSpan.FromSeconds(1), linkedCts.Token))
            {
                sw.Stop();
                _logger.LogWarning(
                    "Lua plugin '{Name}' rejected: previous execution still running", Name);
                return PluginResult.Fail(
                    "A previous execution is still running (timed out script may still be active)",
                    "EXECUTION_BUSY", Name, request.Operation, sw.Elapsed);
            }

            // Run the Lua call in a task so the timeout can trip independently.
            // The task body runs inside an instruction-budgeted coroutine; on
            // budget exhaustion it sets instructionLimitHit and releases.
            var task = Task.Run(() =>
            {
                try
                {
                    var (outcome, dyn) = RunWithInstructionLimit(
                        executeFunc,
                        DynValue.NewString(operationStr),
                        DynValue.NewTable(contextTable),
                        DynValue.NewTable(parametersTable));

                    if (outcome == GuardedOutcome.InstructionLimit)
                    {
                        // The flag is written on the worker thread and read on the caller's thread
                        // only after the task has been awaited, so the read sees it; on a timeout
                        // it is never read.
                        instructionLimitHit = true;
                        return;
                    }

                    result = dyn;
                }
                finally
                {
                    // Release the execution guard once the script body has run
                    // (or hit the budget) — even if the outer Task.WaitAsync
                    // has already thrown TimeoutException.
                    try { _executionGuard.Release(); } catch (ObjectDisposedException) { }
                }
            }, System.Threading.CancellationToken.None);

            try
            {
                // Race against timeout with cancellation support
                await task.WaitAsync(timeout, linkedCts.Token);
            }
            catch (TimeoutException)
            {
                sw.Stop();
                _logger.LogWarning(
                    "Lua plugin '{Name}' execution timed out after {Timeout} — thread remains held until script completes",
                    Name, timeout);

                return PluginResult.Fail(
                    $"Plugin execution timed out after {timeout.TotalSeconds}s",
                    $"EXECUTION_TIMEOUT", Name, request.Operation, sw.Elapsed);
            }
            catch (OperationCanceledException)
            {
                sw.Stop();
                return PluginResult.Fail(
                    "Plugin execution was cancelled",
                    "EXECUTION_CANCELLED", Name, request.Operation, sw.Elapsed);
            }

            sw.Stop();

            // Checked only after the task has completed within the timeout. A budget hit that
            // lands after a timeout has already been reported as EXECUTION_TIMEOUT.
            if (instructionLimitHit)
            {
                _logger.LogWarning(
                    "Lua plugin '{Name}' aborted: exceeded instruction budget {Limit}",
                    Name, _options.MaxInstructions);
                return PluginResult.Fail(
                    $"Plugin exceeded the instruction budget ({_options.MaxInstructions}) and was aborted",
                    "EXECUTION_INSTRUCTION_LIMIT", Name, request.Operation, sw.Elapsed);
            }

            // A Lua nil or non-table return is reported as INVALID_RESULT, apart from the success
            // flag inside a table.
            if (result is null || result.Type != DataType.Table)
            {
                return PluginResult.Fail(
                    "Plugin execute function must return a table",
                    "INVALID_RESULT", Name, request.Operation, sw.Elapsed);
            }

            // Marshalling runs outside the guard. It reads only the returned table, and failures
            // there reach the LuaMarshalException catch.
            return ParsePluginResult(result.Table, request.Operation, sw.Elapsed);
        }
        catch (LuaMarshalException mex)
        {
            // Raised while marshalling the Lua result table (cycle / depth /
            // size limit) — surfaced as a structured failure, not OOM.
            sw.Stop();
            _logger.LogWarning(
                "Lua plugin '{Name}' result rejected ({Code}): {Message}",
                Name, mex.Code, mex.Message);
            return PluginResult.Fail(mex.Message, mex.Code, Name, request.Operation, sw.Elapsed);
        }
        catch (ScriptRuntimeException ex)
        {
            sw.Stop();
            _logger.LogError(ex,
                "Lua runtime error in plugin '{Name}': {Message}",
                Name, ex.Message);
            return PluginResult.Fail(
                $"Lua error: {ExceptionSanitizer.SanitizeMessage(ex.Message)}",
                "LUA_RUNTIME_ERROR",
                Name, request.Operation, sw.Elapsed);
        }
        catch (SyntaxErrorException ex)
        {
            sw.Stop();
            _logger.LogError(ex,
                "Lua syntax error in plugin '{Name}': {Message}",
                Name, ex.Message);
            return PluginResult.Fail(
                $"Lua syntax error: {ExceptionSanitizer.SanitizeMessage(ex.Message)}",
                "LUA_SYNTAX_ERROR",
                Name, request.Operation, sw.Elapsed);
        }
        catch (Exception ex)
        {
            sw.Stop();
            _logger.LogError(ex,
                "Unexpected error in Lua plugin '{Name}': {Message}",
                Name, ex.Message);
            return PluginResult.Fail(
                ExceptionSanitizer.Sanitize(ex),
                "EXECUTION_ERROR",
                Name, request.Operation, sw.Elapsed);
        }
    }

    // ── IPlugin.HealthCheckAsync ────────────────────────────────────────

    /// <summary>
    /// Optional health check. If the Lua script defines a <c>healthCheck</c>
    /// function, it is called. Otherwise returns <c>true</c>.
    /// <para>
    /// Serialized through <see cref="_executionGuard"/> with Execute, so an
    /// in-flight Execute is never interleaved with the health probe. Runs
    /// inside an instruction-budgeted coroutine so a hung health script cannot
    /// wedge the runtime forever.
    /// </para>
    /// </summary>
    public async Task<bool> HealthCheckAsync(
        System.Threading.CancellationToken cancellationToken = default)
    {
        try
        {
            var healthCheckFunc = _pluginTable.Get("healthCheck");
            if (healthCheckFunc.Type != DataType.Function)
                return true; // Optional function — default healthy

            var timeout = _options.ExecutionTimeout;

            // A busy runtime is reported as unhealthy rather than waited on.
            if (!await _executionGuard.WaitAsync(TimeSpan.FromSeconds(1), cancellationToken))
            {
                _logger.LogWarning(
                    "Lua plugin '{Name}' health check rejected: previous execution still running", Name);
                return false;
            }

            DynValue? result = null;
            var task = Task.Run(() =>
            {
                try
                {
                    var (outcome, dyn) = RunWithInstructionLimit(healthCheckFunc);
                    // On an instruction-budget hit the result stays null, and the check reports
                    // false.
                    if (outcome == GuardedOutcome.Completed)
                        result = dyn;
                }
                finally
                {
                    try { _executionGuard.Release(); } catch (ObjectDisposedException) { }
                }
            }, System.Threading.CancellationToken.None);

            try
            {
                // A timeout here leaves the guard held until the health script finishes or hits
                // its budget.
                await task.WaitAsync(timeout, cancellationToken);
            }
            catch (TimeoutException)
            {
                _logger.LogWarning(
                    "Lua plugin '{Name}' health check timed out after {Timeout}", Name, timeout);
                return false;
            }
            catch (OperationCanceledException)
            {
                return false;
            }

            // Only a Lua boolean true counts as healthy. Nil, numbers and strings all give false.
            return result?.Boolean == true;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex,
                "Health check failed for Lua plugin '{Name}'", Name);
            return false;
        }
    }

    // ── Sandbox setup ───────────────────────────────────────────────────

    /// <summary>
    /// Creates a hardened MoonSharp <see cref="Script"/> for plugin execution.
    /// <para>
    /// What this gives a plugin:
    /// <list type="bullet">
    /// <item><description>The hard-sandbox core-module set plus error handling
    /// and <c>os</c> time functions; coroutines, metatables, <c>os</c> system
    /// functions, <c>io</c> and <c>debug</c> only when the AllowX flags are
    /// set.</description></item>
    /// <item><description>No load methods (<c>load</c> / <c>loadfile</c> /
    /// <c>dofile</c> / <c>require</c>).</description></item>
    /// <item><description>An instruction budget, enforced cooperatively by
    /// <see cref="RunWithInstructionLimit"/>.</description></item>
    /// <item><description>A <see cref="RestrictedScriptLoader"/> confined to an
    /// optional modules directory.</description></item>
    /// <item><description>An <see cref="ILogger"/>-routed log surface plus
    /// JSON helpers.</description></item>
    /// </list>
    /// </para>
    /// </summary>
    private static Script CreateSandboxedScript(
        LuaSandboxOptions options,
        ILogger logger,
        string pluginLabel)
    {
        // Hard-sandbox core modules plus error handling and os time functions.
        // Coroutines, metatables, os system functions, io and debug are gated
        // behind explicit options.
        var modules = CoreModules.Preset_HardSandbox;
        modules |= CoreModules.ErrorHandling;
        modules |= CoreModules.OS_Time;

        // Each Allow flag adds one module on top of the hard-sandbox preset; nothing is removed
        // from the preset.
        if (options.AllowCoroutines)    modules |= CoreModules.Coroutine;
        if (options.AllowMetatables)    modules |= CoreModules.Metatables;
        if (options.AllowOsModule)      modules |= CoreModules.OS_System;
        if (options.AllowFileSystemAccess) modules |= CoreModules.IO;
        if (options.AllowDebugModule)   modules |= CoreModules.Debug;

        // Modules are fixed when the Script is constructed, so changing these options later has no
        // effect on a loaded plugin.
        var sealedScript = new Script(modules);

        // Bounded loader confined to the optional modules directory.
        sealedScript.Options.ScriptLoader = new RestrictedScriptLoader(options.ModulesDirectory);

        // Thread-access checks are disabled; calls into this Script are
        // serialised externally through the _executionGuard semaphore.
        sealedScript.Options.CheckThreadAccess = false;

        // Custom globals from options (host environment injection)
        foreach (var (name, func) in options.CustomGlobals)
        {
            // Custom globals are installed before the built-in utilities, so a custom global named
            // json, log, uuid, now or nowIso is overwritten.
            sealedScript.Globals[name] = func;
        }

        // Safe utility functions
        RegisterSafeUtilities(sealedScript, logger, pluginLabel);

        return sealedScript;
    }

    /// <summary>
    /// Registers safe utility functions available to all Lua plugins.
    /// <para>
    /// There is deliberately NO <c>file</c>, <c>db</c>, <c>http</c> or
    /// <c>storage</c> handle exposed by the host.
    /// </para>
    /// </summary>
    private static void RegisterSafeUtilities(Script script, ILogger logger, string pluginLabel)
    {
        // json.encode(value) -> JSON string
        // json.decode(jsonString) -> Lua table
        script.Globals["json"] = new Table(script)
        {
            ["encode"] = (Func<Table, string>)(t => JsonSerializer.Serialize(TableToObject(t))),
            ["decode"] = (Func<string, Table>)(s =>
            {
                // Parsing goes through SafeJson rather than JsonDocument.Parse, and the document
                // is kept alive only while it is converted into a table.
                var doc = SafeJson.Parse(s);
                return JsonToTable(script, doc.RootElement);
            })
        };

        // log.info/warn/error/debug — all route to ILogger, tagged with the
        // plugin label.
        script.Globals["log"] = new Table(script)
        {
            ["info"]  = (Action<string>)(msg => logger.LogInformation("[lua:{PluginName}] {Message}", pluginLabel, msg)),
            ["warn"]  = (Action<string>)(msg => logger.LogWarning("[lua:{PluginName}] {Message}", pluginLabel, msg)),
            ["error"] = (Action<string>)(msg => logger.LogError("[lua:{PluginName}] {Message}", pluginLabel, msg)),
            ["debug"] = (Action<string>)(msg => logger.LogDebug("[lua:{PluginName}] {Message}", pluginLabel, msg))
        };

        // uuid() -> string
        script.Globals["uuid"] = (Func<string>)(() => Guid.NewGuid().ToString());

        // now() -> Unix timestamp in milliseconds
        script.Globals["now"] = (Func<double>)(() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());

        // nowIso() -> ISO 8601 string
        script.Globals["nowIso"] = (Func<string>)(() => DateTimeOffset.UtcNow.ToString("O"));
    }

    // ── Context marshalling ─────────────────────────────────────────────

    /// <summary>Converts <see cref="ScopeContext"/> into a Lua table.</summary>
    private Table CreateContextTable(ScopeContext context)
    {
        var table = new Table(_script)
        {
            ["userId"] = context.UserId,
            ["tenantId"] = context.TenantId,
            ["projectId"] = context.ProjectId is not null
                ? DynValue.NewString(context.ProjectId)
                : DynValue.Nil
        };
        return table;
    }

    /// <summary>Converts the JSON parameters payload into a Lua table.</summary>
    private Table CreateParametersTable(JsonDocument? parameters)
    {
        // With no parameters, Lua still receives an empty table rather than nil.
        if (parameters is null)
            return new Table(_script);

        return JsonToTable(_script, parameters.RootElement);
    }

    /// <summary>Marshals the Lua plugin result table back to a <see cref="PluginResult"/>.</summary>
    private PluginResult ParsePluginResult(Table resultTable, PluginOperation operation, TimeSpan duration)
    {
        // A missing or nil success field reads as false, so a result table without success=true is
        // always treated as a failure.
        var success = resultTable.Get("success").Boolean;
        var error = resultTable.Get("error").String;
        var errorCode = resultTable.Get("errorCode").String;
        var typeStr = resultTable.Get("type").String ?? "single";

        if (!success)
        {
            return PluginResult.Fail(
                error ?? "Unknown error",
                errorCode,
                Name, operation, duration);
        }

        // The type match is case-insensitive, and a missing type defaults to "single".
        return typeStr.ToLowerInvariant() switch
        {
            "single" => PluginResult.Ok(
                resultTable.Get("item").Table is { } itemTable
                    ? JsonDocument.Parse(SerializeCapped(TableToObject(itemTable)))
                    : null!,
                Name, operation, duration),
            "collection" => PluginResult.Collection(
                (resultTable.Get("items").Table?.Pairs.OrderBy(p => p.Key.Number).Select(p => p.Value)
                    .Where(v => v.Type == DataType.Table)
                    .Select(v => JsonDocument.Parse(SerializeCapped(TableToObject(v.Table))))
                    .ToList()) ?? [],
                totalCount: resultTable.Get("totalCount") is { Type: DataType.Number } totalCountValue
                    ? (int?)totalCountValue.Number
                    : null,
                page: (int)resultTable.Get("page").Number,
                pageSize: (int)resultTable.Get("pageSize").Number,
                nextPageToken: resultTable.Get("nextPageToken").String,
                pluginName: Name, operation: operation, duration: duration),
            "cached" => new PluginResult
            {
                Success = true,
                Type = PluginResultType.Cached,
                Item = resultTable.Get("item").Table is { } cachedItem
                    ? JsonDocument.Parse(SerializeCapped(TableToObject(cachedItem)))
                    : null,
                PluginName = Name,
                Operation = operation,
                Duration = duration
            },
            "async" => new PluginResult
            {
                Success = true,
                Type = PluginResultType.Async,
                PluginName = Name,
                Operation = operation,
                Duration = duration
            },
            "deleted" => new PluginResult
            {
                Success = true,
                Type = PluginResultType.Deleted,
                PluginName = Name,
                Operation = operation,
                Duration = duration
            },
            _ => PluginResult.Ok(null!, Name, operation, duration)
        };
    }

    // ── Lua ↔ .NET conversion ───────────────────────────────────────────

    /// <summary>Reads a required string field from a Lua table.</summary>
    private static string GetRequiredString(Table table, string key, string scriptPath)
    {
        var value = table.Get(key).String;
        if (string.IsNullOrEmpty(value))
            throw new InvalidOperationException(
                $"Lua plugin at '{scriptPath}' must define '{key}' as a non-empty string");
        return value;
    }

    /// <summary>Parses the <c>operations</c> array from a Lua plugin table.</summary>
    private static List<PluginOperation> ParseOperations(Table pluginTable, string scriptPath)
    {
        var opsValue = pluginTable.Get("operations");
        if (opsValue.Type != DataType.Table)
        {
            throw new InvalidOperationException(
                $"Lua plugin at '{scriptPath}' must define 'operations' as a table/array");
        }

        var result = new List<PluginOperation>();
        foreach (var pair in opsValue.Table.Pairs)
        {
            // Entries that do not parse as a PluginOperation are skipped silently, and keys are
            // ignored. Loading fails only when none parse.
            if (Enum.TryParse<PluginOperation>(pair.Value.String, ignoreCase: true, out var op))
                result.Add(op);
        }

        if (result.Count == 0)
        {
            throw new InvalidOperationException(
                $"Lua plugin at '{scriptPath}' must define at least one operation");
        }

        return result;
    }

    /// <summary>Parses a scope string into <see cref="Scope"/>.</summary>
    private static Scope ParseScope(string scopeStr) => scopeStr.ToLowerInvariant() switch
    {
        "global" => Scope.Global,
        "tenant" => Scope.Tenant,
        "project" => Scope.Project,
        "user" => Scope.User,
        _ => Scope.User
    };

    // ── JSON ↔ Lua conversion ──────────────────────────────────────────

    /// <summary>Converts a <see cref="JsonElement"/> into a MoonSharp <see cref="Table"/>.</summary>
    private static Table JsonToTable(Script script, JsonElement element)
    {
        var table = new Table(script);

        // A root that is a scalar or null yields an empty table, not the scalar itself.
        switch (element.ValueKind)
        {
            case JsonValueKind.Object:
                foreach (var prop in element.EnumerateObject())
                    table[prop.Name] = JsonElementToDynValue(script, prop.Value);
                break;

            case JsonValueKind.Array:
                // JSON arrays become 1-based Lua sequences to match Lua's indexing.
                var index = 1;
                foreach (var item in element.EnumerateArray())
                    table[index++] = JsonElementToDynValue(script, item);
                break;
        }

        return table;
    }

    /// <summary>Converts a single <see cref="JsonElement"/> to a MoonSharp <see cref="DynValue"/>.</summary>
    private static DynValue JsonElementToDynValue(Script script, JsonElement element) => element.ValueKind switch
    {
        JsonValueKind.String => DynValue.NewString(element.GetString()),
        JsonValueKind.Number => DynValue.NewNumber(element.GetDouble()),
        JsonValueKind.True => DynValue.True,
        JsonValueKind.False => DynValue.False,
        JsonValueKind.Null => DynValue.Nil,
        JsonValueKind.Object => DynValue.NewTable(JsonToTable(script, element)),
        JsonValueKind.Array => DynValue.NewTable(JsonToTable(script, element)),
        _ => DynValue.Nil
    };

    /// <summary>Converts a MoonSharp <see cref="Table"/> to a .NET object graph.</summary>
    private static object? TableToObject(Table table, int depth = 0)
    {
        // Bounded marshalling: a self-referencing / cyclic / pathologically-
        // deep Lua table can no longer overflow the CLR stack. The instruction
        // budget is a CPU guard only, not a recursion guard. Past
        // MaxMarshalDepth we reject with a bounded error instead of recursing.
        if (depth > MaxMarshalDepth)
        {
            throw new LuaMarshalException(
                "RESULT_TOO_DEEP",
                $"Lua value nesting exceeds the maximum depth of {MaxMarshalDepth} " +
                "(cyclic or pathologically-deep table).");
        }

        // Treat tables with contiguous 1..N integer keys as arrays.
        var allIntKeys = table.Keys.All(k => k.Type == DataType.Number);
        if (allIntKeys)
        {
            // Keys are truncated to int, so a key such as 1.5 becomes 1. A table with keys {1.5,
            // 2} and Length 2 therefore passes the sequence check below.
            var nums = table.Keys.Select(k => (int)k.Number).OrderBy(n => n);
            // The keys must be exactly 1..Length. For example, {1,2,3} becomes a list, {1,3}
            // becomes a dictionary with keys "1" and "3", and an empty table becomes an empty
            // list.
            if (nums.SequenceEqual(Enumerable.Range(1, table.Length)))
            {
                // Builds the list in ascending key order, matching the sequence checked above.
                return table.Pairs.OrderBy(p => p.Key.Number)
                    .Select(p => (object?)DynValueToObject(p.Value, depth + 1)).ToList();
            }
        }

        var dict = new Dictionary<string, object?>();
        foreach (var pair in table.Pairs)
        {
            // Non-string keys use DynValue.ToString. Two different keys that print the same
            // overwrite each other in the dictionary, and the last one wins.
            var key = pair.Key.Type == DataType.String
                ? pair.Key.String
                : pair.Key.ToString();
            dict[key] = DynValueToObject(pair.Value, depth + 1);
        }
        return dict;
    }

    /// <summary>Converts a single MoonSharp <see cref="DynValue"/> to a .NET object.</summary>
    private static object? DynValueToObject(DynValue value, int depth = 0) => value.Type switch
    {
        DataType.Nil => null,
        DataType.Boolean => value.Boolean,
        DataType.Number => value.Number,
        DataType.String => value.String,
        DataType.Table => TableToObject(value.Table, depth),
        _ => value.ToString()
    };

    // ── Instruction / time execution guard ───────────────────────────────

    /// <summary>
    /// Runs <paramref name="func"/> inside an instruction-budgeted coroutine.
    /// The <see cref="Coroutine.AutoYieldCounter"/> trips after
    /// <see cref="LuaSandboxOptions.MaxInstructions"/> instructions, yielding
    /// control back to us; we then discard the coroutine and fail the call
    /// rather than letting a runaway plugin wedge the host.
    /// </summary>
    private (GuardedOutcome Outcome, DynValue? Result) RunWithInstructionLimit(
        DynValue func,
        params DynValue[] args)
    {
        var co = _script.CreateCoroutine(func).Coroutine;

        // A MaxInstructions of zero or less leaves AutoYieldCounter unset, so no instruction
        // budget applies. The only remaining bound is then the wall-clock timeout, which does not
        // stop the script or free the guard.
        if (_options.MaxInstructions > 0)
        {
            co.AutoYieldCounter = _options.MaxInstructions;
        }

        // Lua errors raised inside the coroutine surface here as ScriptRuntimeException, and they
        // propagate out of the task to the catch ladder in ExecuteAsync.
        var result = co.Resume(args);

        // Treat anything other than a clean return as budget exhaustion.
        if (co.State != CoroutineState.Dead)
        {
            return (GuardedOutcome.InstructionLimit, null);
        }

        return (GuardedOutcome.Completed, result);
    }

    /// <summary>Serializes an already-marshalled object graph, enforcing the configured
    /// output byte cap before it ever leaves the runtime.</summary>
    private string SerializeCapped(object? value)
    {
        // The full JSON string is built before its size is checked, so the cap limits what leaves
        // the runtime but not the memory used while serializing.
        var json = JsonSerializer.Serialize(value);
        var bytes = Encoding.UTF8.GetByteCount(json);
        // The cap is measured in UTF-8 bytes of the serialized JSON, not in characters. For
        // example, 1,000 two-byte characters count as about 2,000 bytes plus quotes. The cap
        // applies to each item separately, not to a whole collection.
        if (bytes > _options.MaxResultBytes)
        {
            throw new LuaMarshalException(
                "RESULT_TOO_LARGE",
                $"Plugin result of {bytes} bytes exceeds the configured " +
                $"{_options.MaxResultBytes}-byte limit.");
        }
        return json;
    }

    // ── Disposal ────────────────────────────────────────────────────────

    /// <inheritdoc/>
    public void Dispose()
    {
        // Dispose is idempotent, but it does not wait for a running script. The guard release in
        // that script's task tolerates disposal.
        if (_disposed) return;
        _disposed = true;
        _executionGuard.Dispose();
        // Clearing the plugin table drops execute and healthCheck, so any later call fails through
        // the catch ladder rather than running plugin code.
        _pluginTable.Clear();
    }
}
