using MoonSharp.Interpreter;

namespace ValraVan.Plugin.Host.Scripted;

/// <summary>
/// Configuration for the Lua scripting sandbox. Controls which standard library modules are
/// available, resource limits for script execution, and security policies.
/// </summary>
/// <remarks>
/// <para>
/// By default the sandbox is maximally restrictive: no network, file system, OS, or debug
/// access. Scripts only have access to safe computational functions (math, string, table,
/// coroutine) and any explicitly registered custom globals.
/// </para>
/// <para>
/// To grant host-interaction capabilities, set the relevant <c>Allow*</c> flags to
/// <c>true</c> and register your own globals via <see cref="CustomGlobals"/>.
/// </para>
/// </remarks>
public class LuaSandboxOptions
{
    /// <summary>
    /// Gets or sets a value indicating whether the <c>http</c> module is available.
    /// When enabled, scripts can make outbound HTTP requests.
    /// </summary>
    /// <value><see langword="true"/> to allow network access; otherwise, <see langword="false"/>.</value>
    public bool AllowNetworkAccess { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether the <c>fs</c> module is available.
    /// When enabled, scripts can read and write files within the configured <see cref="ModulesDirectory"/>.
    /// </summary>
    /// <value><see langword="true"/> to allow file system access; otherwise, <see langword="false"/>.</value>
    public bool AllowFileSystemAccess { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether the <c>os</c> module is available.
    /// When enabled, scripts can query process environment variables and OS information.
    /// </summary>
    /// <value><see langword="true"/> to allow OS module access; otherwise, <see langword="false"/>.</value>
    public bool AllowOsModule { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether the <c>debug</c> module is available.
    /// When enabled, scripts can inspect the call stack and activation records.
    /// </summary>
    /// <value><see langword="true"/> to allow debug module access; otherwise, <see langword="false"/>.</value>
    public bool AllowDebugModule { get; set; }

    /// <summary>
    /// Gets or sets the maximum wall-clock time a script load invocation may take.
    /// Scripts exceeding this timeout are cancelled, throwing
    /// <see cref="ScriptTimeoutException"/>. Default is 5 seconds.
    /// </summary>
    /// <value>A non-null <see cref="TimeSpan"/> representing the timeout.</value>
    public TimeSpan ExecutionTimeout { get; set; } = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Gets or sets the maximum memory (in bytes) a script load invocation may allocate.
    /// This is a <b>best-effort</b> limit: MoonSharp does not provide native memory
    /// accounting, so enforcement uses a watchdog that monitors
    /// <see cref="GC.GetTotalMemory"/> and triggers resource exhaustion when the limit is exceeded.
    /// Default is 10 MB. Set to 0 to disable memory limiting.
    /// </summary>
    /// <value>The maximum memory in bytes; default is 10,485,760 (10 MB).</value>
    public long MaxMemoryBytes { get; set; } = 10 * 1024 * 1024;

    /// <summary>
    /// Gets or sets the directory from which Lua module files are loaded (used by
    /// <c>require()</c> calls inside scripts). Set to <see langword="null"/> to disable
    /// file-based module loading entirely. Default is <see langword="null"/>.
    /// </summary>
    /// <value>A directory path, or <see langword="null"/> to disable file-based module loading.</value>
    public string? ModulesDirectory { get; set; }

    /// <summary>
    /// Gets or sets the maximum number of Lua instructions a script load invocation may
    /// execute. If the limit is reached, the load throws a resource exhaustion exception.
    /// Default is 1,000,000. Set to 0 to disable instruction counting.
    /// </summary>
    /// <value>The instruction limit; default is 1,000,000.</value>
    public int MaxInstructions { get; set; } = 1_000_000;

    /// <summary>
    /// Gets or sets the maximum size (in bytes) of the resolved result of a <c>LoadScript</c>
    /// invocation. Resolved values that exceed this limit cause
    /// <see cref="ScriptResultTooLargeException"/>. Default is 4 MB.
    /// </summary>
    /// <value>The result size limit in bytes; default is 4,194,304 (4 MB).</value>
    public int MaxResultBytes { get; set; } = 4 * 1024 * 1024; // 4MB

    /// <summary>
    /// Gets or sets a value indicating whether Lua coroutines are available to scripts.
    /// Default is <see langword="true"/>.
    /// </summary>
    /// <value><see langword="true"/> to allow coroutines; otherwise, <see langword="false"/>.</value>
    public bool AllowCoroutines { get; set; } = true;

    /// <summary>
    /// Gets or sets a value indicating whether Lua metatables are available to scripts.
    /// Default is <see langword="true"/>.
    /// </summary>
    /// <value><see langword="true"/> to allow metatables; otherwise, <see langword="false"/>.</value>
    public bool AllowMetatables { get; set; } = true;

    /// <summary>
    /// Additional well-known module names to load beyond the default safe set
    /// (<c>Table</c>, <c>String</c>, <c>Math</c>, <c>Coroutine</c>).
    /// </summary>
    /// <remarks>
    /// Prefer the <c>Allow*</c> flags for <c>http</c>, <c>fs</c>, <c>os</c>, and
    /// <c>debug</c> — use this property only for advanced scenarios requiring additional
    /// MoonSharp well-known modules.
    /// </remarks>
    public List<string> AdditionalModules { get; set; } = new();

    /// <summary>
    /// Custom .NET functions to expose as globals within the sandbox. Keys are global
    /// names; values are .NET delegates.
    /// </summary>
    /// <remarks>
    /// This is the primary mechanism for exposing host-interaction APIs to scripts
    /// (e.g. wrapping a service as a Lua table with methods, or registering individual
    /// functions directly as globals).
    /// </remarks>
    public Dictionary<string, Delegate> CustomGlobals { get; set; } = new();
}
