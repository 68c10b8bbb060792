/*
 * Dispatches one diagnostics tool call by op name to one of four handlers, or to a fixed
 * connections description. Each outcome is shaped into a camel-case JSON envelope with success,
 * action and timestamp fields. A handler that reports failure becomes {success:false, error}. Any
 * exception is logged and turned into a sanitized error, so the caller always receives JSON. The
 * "all" op runs every section in turn and nests each section's own envelope, including failed
 * ones, under one outer object.
 */
using System.Text.Json;
using ValraVan.Application.Abstractions.Handlers;
using ValraVan.Application.Abstractions.Models;
using ValraVan.SharedKernel;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.Logging;
using ModelContextProtocol.Server;

namespace ValraVan.MCP.Tools.McpTools;

/// <summary>
/// Unified diagnostics tool using Op-based pattern.
/// Handlers contain business logic; this class handles MCP protocol only.
/// </summary>
[Authorize]
[McpServerToolType]
public class DiagnosticsTool
{
    private readonly IDiagnosticsHealthHandler _healthHandler;
    private readonly IDiagnosticsResourcesHandler _resourcesHandler;
    private readonly IDiagnosticsStorageHandler _storageHandler;
    private readonly IDiagnosticsPerformanceHandler _performanceHandler;
    private readonly ILogger<DiagnosticsTool> _logger;

    /// <summary>
    /// MCP transports this server supports (emitted by the 'connections' diagnostic).
    /// </summary>
    private static readonly string[] McpTransports = { "Streamable HTTP", "WebSocket" };

    /// <summary>
    /// Initializes a new instance of the <see cref="DiagnosticsTool"/> class.
    /// </summary>
    /// <param name="healthHandler">Health diagnostics handler.</param>
    /// <param name="resourcesHandler">Resources diagnostics handler.</param>
    /// <param name="storageHandler">Storage diagnostics handler.</param>
    /// <param name="performanceHandler">Performance diagnostics handler.</param>
    /// <param name="logger">Logger.</param>
    public DiagnosticsTool(
        IDiagnosticsHealthHandler healthHandler,
        IDiagnosticsResourcesHandler resourcesHandler,
        IDiagnosticsStorageHandler storageHandler,
        IDiagnosticsPerformanceHandler performanceHandler,
        ILogger<DiagnosticsTool> logger)
    {
        // Every dependency is null-checked, so a missing handler or logger fails at construction
        // rather than on the first diagnostics call.
        _healthHandler = healthHandler ?? throw new ArgumentNullException(nameof(healthHandler));
        _resourcesHandler = resourcesHandler ?? throw new ArgumentNullException(nameof(resourcesHandler));
        _storageHandler = storageHandler ?? throw new ArgumentNullException(nameof(storageHandler));
        _performanceHandler = performanceHandler ?? throw new ArgumentNullException(nameof(performanceHandler));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// Unified system diagnostics operations. Operations: health, resources, storage, performance, connections, all.
    /// </summary>
    /// <param name="op">Operation name.</param>
    /// <returns>JSON diagnostic results.</returns>
    [McpServerTool(
        Title = "Diagnostics",
        ReadOnly = true,
        Idempotent = true,
        Destructive = false,
        OpenWorld = false
    )]
    [System.ComponentModel.Description(@"Unified system diagnostics operations.

Operations: health, resources, storage, performance, connections, all

Examples:
- diagnostics(op='health') - Check service health
- diagnostics(op='resources') - Get memory/CPU stats
- diagnostics(op='storage') - Get storage system info
- diagnostics(op='performance') - Get performance metrics
- diagnostics(op='connections') - Get connection info
- diagnostics(op='all') - Run all diagnostics")]
    public async Task<string> diagnostics(
        [System.ComponentModel.Description("Operation: health, resources, storage, performance, connections, all")]
        string op)
    {
        try
        {
            // Logged at debug level before dispatch, so even an unknown or failing op leaves a
            // trace of what was requested.
            _logger.LogDebug("Diagnostics operation: {Op}", op);

            // Lowercasing makes the match case-insensitive, so "Health" and "HEALTH" both route to
            // the health handler. A null op throws here, and the catch below turns that into an
            // error reply.
            return op.ToLowerInvariant() switch
            {
                "health" => await HandleHealthAsync().ConfigureAwait(false),
                "resources" => await HandleResourcesAsync().ConfigureAwait(false),
                "storage" => await HandleStorageAsync().ConfigureAwait(false),
                "performance" => await HandlePerformanceAsync().ConfigureAwait(false),
                "connections" => Connections(),
                "all" => await All().ConfigureAwait(false),
                _ => Error($"Unknown operation: {op}. Valid: health, resources, storage, performance, connections, all")
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Diagnostics operation failed: {Op}", op);
            // The exception is passed through ExceptionSanitizer before it reaches the caller,
            // while the full exception goes only to the log.
            return Error(ExceptionSanitizer.Sanitize(ex, false));
        }
    }

    private async Task<string> HandleHealthAsync()
    {
        // Each handler returns a result object with IsSuccess, Error and Value; Value is only read
        // after IsSuccess is confirmed.
        var result = await _healthHandler.HandleAsync(new DiagnosticsHealthRequest()).ConfigureAwait(false);

        // A handler failure yields the same {success:false, error} shape as an unknown op,
        // carrying only the error's message.
        if (!result.IsSuccess)
            return Error(result.Error.Message);

        // Health reports the handler's own Timestamp, while the other sections stamp
        // DateTime.UtcNow when they are serialized.
        return JsonSerializer.Serialize(new
        {
            success = true,
            action = "health",
            timestamp = result.Value.Timestamp,
            status = result.Value.Status,
            services = result.Value.Services
        }, SafeJson.CamelCase);
    }

    private async Task<string> HandleResourcesAsync()
    {
        var result = await _resourcesHandler.HandleAsync(new DiagnosticsResourcesRequest()).ConfigureAwait(false);

        if (!result.IsSuccess)
            return Error(result.Error.Message);

        // The timestamp is taken here at serialization, not when the handler gathered its figures.
        return JsonSerializer.Serialize(new
        {
            success = true,
            action = "resources",
            timestamp = DateTime.UtcNow,
            memory = result.Value.Memory,
            cpu = result.Value.Cpu,
            process = result.Value.Process
        }, SafeJson.CamelCase);
    }

    private async Task<string> HandleStorageAsync()
    {
        var result = await _storageHandler.HandleAsync(new DiagnosticsStorageRequest()).ConfigureAwait(false);

        if (!result.IsSuccess)
            return Error(result.Error.Message);

        // Reports the storage handler's configured count alongside its system details, stamped
        // with the current UTC time.
        return JsonSerializer.Serialize(new
        {
            success = true,
            action = "storage",
            timestamp = DateTime.UtcNow,
            storageSystemsConfigured = result.Value.StorageSystemsConfigured,
            storageSystems = result.Value.StorageSystems
        }, SafeJson.CamelCase);
    }

    private async Task<string> HandlePerformanceAsync()
    {
        var result = await _performanceHandler.HandleAsync(new DiagnosticsPerformanceRequest()).ConfigureAwait(false);

        if (!result.IsSuccess)
            return Error(result.Error.Message);

        // Only the garbage-collection and threading figures from the handler are included.
        return JsonSerializer.Serialize(new
        {
            success = true,
            action = "performance",
            timestamp = DateTime.UtcNow,
            gc = result.Value.Gc,
            threading = result.Value.Threading
        }, SafeJson.CamelCase);
    }

    /// <summary>
    /// Calls no handler and returns only fixed values, so this section cannot report a failure; its
    /// transports come from McpTransports.
    /// </summary>
    private static string Connections()
    {
        return JsonSerializer.Serialize(new
        {
            success = true,
            action = "connections",
            timestamp = DateTime.UtcNow,
            mcpServer = new
            {
                transports = McpTransports
            },
            storageProviders = new
            {
                vector = "Qdrant",
                relational = "PostgreSQL",
                key_value = "Redis"
            }
        }, SafeJson.CamelCase);
    }

    private async Task<string> All()
    {
        // Captured before any section runs, so the outer timestamp marks the start of the run, and
        // each section carries its own later time.
        var timestamp = DateTime.UtcNow;

        // Sections run one after another. If a handler returns a failure, its {success:false}
        // envelope is simply nested. If one throws, the exception leaves All and reaches the catch
        // in diagnostics, discarding the sections already gathered.
        var healthJson = await HandleHealthAsync().ConfigureAwait(false);
        // Deserializing to object yields a JsonElement, so each section's JSON nests as an object
        // instead of an escaped string.
        var health = JsonSerializer.Deserialize<object>(healthJson, SafeJson.CamelCase);

        var resourcesJson = await HandleResourcesAsync().ConfigureAwait(false);
        var resources = JsonSerializer.Deserialize<object>(resourcesJson, SafeJson.CamelCase);

        var storageJson = await HandleStorageAsync().ConfigureAwait(false);
        var storage = JsonSerializer.Deserialize<object>(storageJson, SafeJson.CamelCase);

        var performanceJson = await HandlePerformanceAsync().ConfigureAwait(false);
        var performance = JsonSerializer.Deserialize<object>(performanceJson, SafeJson.CamelCase);

        var connectionsJson = Connections();
        var connections = JsonSerializer.Deserialize<object>(connectionsJson, SafeJson.CamelCase);

        // The outer success is always true here, even when a nested section reports success:false,
        // so callers must check each section.
        return JsonSerializer.Serialize(new
        {
            success = true,
            action = "all",
            timestamp,
            health,
            resources,
            storage,
            performance,
            connections
        }, SafeJson.CamelCase);
    }

    /// <summary>
    /// Shared by unknown ops, handler failures and caught exceptions, so every error reply has the
    /// same two fields.
    /// </summary>
    private static string Error(string message)
    {
        return JsonSerializer.Serialize(new { success = false, error = message }, SafeJson.CamelCase);
    }
}
