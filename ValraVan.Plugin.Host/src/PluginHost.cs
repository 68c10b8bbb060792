using System.Collections.Concurrent;
using System.Diagnostics;
using System.Diagnostics.Metrics;
using System.IO;
using System.Reflection;
using ValraVan.Application.Abstractions;
using ValraVan.Application.Interfaces;
using ValraVan.Plugin.Abstractions;
using ValraVan.Plugin.Abstractions.Consent;
using ValraVan.Plugin.Abstractions.Dispatch;
using ValraVan.Plugin.Abstractions.Manifest;
using ValraVan.Plugin.Abstractions.OAuth;
using ValraVan.Plugin.Host.Consent;
using ValraVan.Plugin.Host.Manifest;
using ValraVan.Plugin.Host.Operations;
using ValraVan.Plugin.Host.Pipeline;
using ValraVan.Plugin.Host.Sandbox;
using ValraVan.Plugin.Host.Storage;
using ValraVan.SharedKernel;
using System.Linq;
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace ValraVan.Plugin.Host;

/// <summary>
/// Plugin host facade — delegates to <see cref="IPluginLoader"/> for plugin management.
/// </summary>
public sealed class PluginHost : IPluginHost, IPluginRegistry
{
  // Shared empty parameters document used when a PluginRequest carries no parameters, so typed
  // dispatch can bind a command's properties deterministically (no allocation).
  private static readonly JsonDocument EmptyParameters = JsonDocument.Parse("{}");

  private static readonly ActivitySource DispatchActivitySource = new("ValraVan.Dispatch", "1.0.0");
  private static readonly Meter DispatchMeter = new("ValraVan.Dispatch", "1.0.0");
  private static readonly Counter<long> DispatchOpsCounter = DispatchMeter.CreateCounter<long>(
    "valravan.dispatch.ops", null, "Plugin dispatch operations, tagged by plugin/operation/outcome.");
  private static readonly Histogram<double> DispatchDurationHistogram = DispatchMeter.CreateHistogram<double>(
    "valravan.dispatch.duration_ms", "ms", "Plugin dispatch operation duration.");
  private static readonly JsonSerializerOptions s_manifestJsonOptions = new() { PropertyNameCaseInsensitive = true };

  private readonly ConcurrentDictionary<string, IPlugin> _manualPlugins = new(StringComparer.OrdinalIgnoreCase);
  private readonly IPluginLoader _loader;
  private readonly ConsentMiddleware _consentMiddleware;
  private readonly RedactionPipelineFilter? _redactionFilter;
  private readonly ResultSpillFilter? _spillFilter;
  private readonly IUserCredentialResolver? _credentialResolver;
  private readonly IPluginConfigurationService? _configService;
  private readonly IPluginDispatcher? _typedDispatcher;
  private readonly Dictionary<string, IPluginCommandResolver> _resolvers;
  private readonly ILogger<PluginHost> _logger;
  private readonly IPluginCallAuditRing? _auditRing;
  private readonly IBridgeGateway? _bridgeGateway;
  // Tracks which edge connections are active — see TryBridgeRouteAsync.
  private readonly IEdgeConnectionActivity? _edgeActivity;
  // Per-plugin enable gate consulted before edge execution.
  private readonly IPluginStateService? _pluginStateService;
  // Connection→bridge affinity registry, updated on add/remove/rebind of sql-explorer connections.
  private readonly IBridgeConnectionRegistry? _bridgeConnections;
  private readonly IBridgeAssignmentNotifier? _assignmentNotifier;
  private readonly TypedDispatchConsentGate? _consentGate;
  // Host-side OAuth token refresh on dispatch.
  private readonly IPluginTokenRefreshService? _tokenRefresh;
  private readonly IPluginOutcomeSink _outcomeSink;
  // Per-invocation storage:relational provisioning.
  private readonly IPluginDatabaseProvisioner? _dbProvisioner;
  // Persists success/failure audit events from the host dispatch boundary.
  private readonly IPluginAuditLog? _dispatchAuditLog;

  public PluginHost(
    IPluginLoader loader,
    ILogger<PluginHost> logger,
    ConsentMiddleware consentMiddleware,
    RedactionPipelineFilter? redactionFilter = null,
    ResultSpillFilter? spillFilter = null,
    IUserCredentialResolver? credentialResolver = null,
    IPluginConfigurationService? configService = null,
    IPluginDispatcher? typedDispatcher = null,
    IEnumerable<IPluginCommandResolver>? resolvers = null,
    IPluginCallAuditRing? auditRing = null,
    IBridgeGateway? bridgeGateway = null,
    IPluginStateService? pluginStateService = null,
    IBridgeConnectionRegistry? bridgeConnections = null,
    IBridgeAssignmentNotifier? assignmentNotifier = null,
    IEdgeConnectionActivity? edgeActivity = null,
    TypedDispatchConsentGate? consentGate = null,
    IPluginTokenRefreshService? tokenRefresh = null,
    IPluginOutcomeSink? outcomeSink = null,
    IPluginAuditLog? auditLog = null,
    IPluginDatabaseProvisioner? dbProvisioner = null)
  {
    _dbProvisioner = dbProvisioner;
    _consentGate = consentGate;
    _tokenRefresh = tokenRefresh;
    _outcomeSink = outcomeSink ?? Abstractions.NullPluginOutcomeSink.Instance;
    _dispatchAuditLog = auditLog;
    _bridgeGateway = bridgeGateway;
    _edgeActivity = edgeActivity;
    _pluginStateService = pluginStateService;
    _bridgeConnections = bridgeConnections;
    _assignmentNotifier = assignmentNotifier;
    _loader = loader ?? throw new ArgumentNullException(nameof(loader));
    _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    _consentMiddleware = consentMiddleware ?? throw new ArgumentNullException(nameof(consentMiddleware));
    _redactionFilter = redactionFilter;
    _spillFilter = spillFilter;
    _typedDispatcher = typedDispatcher;
    _resolvers = (resolvers ?? []).ToDictionary(r => r.PluginName, StringComparer.OrdinalIgnoreCase);
    _credentialResolver = credentialResolver;
    _configService = configService;
    _auditRing = auditRing;

    _logger.LogInformation(
      "PluginHost initialized: credentialResolver={HasCreds} configService={HasConfig} auditRing={HasAudit}",
      credentialResolver != null, configService != null, auditRing != null);
  }

  /// <summary>The underlying plugin loader.</summary>
  public IPluginLoader Loader => _loader;

    /// <inheritdoc />
    public IReadOnlyList<PluginMetadata> GetPlugins()
    {
        var plugins = new List<PluginMetadata>(_loader.GetLoadedPlugins());

        // Include manually registered plugins
        foreach (var plugin in _manualPlugins.Values)
        {
            if (!_loader.HasPlugin(plugin.Name))
            {
                plugins.Add(new PluginMetadata
                {
                    Name = plugin.Name,
                    Description = plugin.Description,
                    Version = plugin.Version,
                    Type = plugin.Type,
                    SupportedOperations = plugin.SupportedOperations,
                    DefaultScope = plugin.DefaultScope
                });
            }
        }

        return plugins;
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<PluginMetadata>> GetPluginsAsync(CancellationToken cancellationToken = default)
    {
        var results = new List<PluginMetadata>();

        // Check loaded plugins
        foreach (var metadata in _loader.GetLoadedPlugins())
        {
            var plugin = _loader.GetPlugin(metadata.Name);
            if (plugin != null)
            {
                bool? healthy = null;
                try
                {
                    healthy = await plugin.HealthCheckAsync(cancellationToken);
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Health check failed for plugin {Name}", metadata.Name);
                    healthy = false;
                }

                results.Add(metadata with { IsHealthy = healthy });
            }
        }

        // Check manually registered plugins
        foreach (var plugin in _manualPlugins.Values)
        {
            if (!_loader.HasPlugin(plugin.Name))
            {
                bool? healthy = null;
                try
                {
                    healthy = await plugin.HealthCheckAsync(cancellationToken);
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Health check failed for plugin {Name}", plugin.Name);
                    healthy = false;
                }

                results.Add(new PluginMetadata
                {
                    Name = plugin.Name,
                    Description = plugin.Description,
                    Version = plugin.Version,
                    Type = plugin.Type,
                    SupportedOperations = plugin.SupportedOperations,
                    DefaultScope = plugin.DefaultScope,
                    IsHealthy = healthy
                });
            }
        }

        return results;
    }

    /// <inheritdoc />
    public IPlugin? GetPlugin(string name)
    {
        // Check loaded first (subprocess + native)
        var plugin = _loader.GetPlugin(name);
        if (plugin != null) return plugin;

        // Check manually registered
        return _manualPlugins.TryGetValue(name, out var manual) ? manual : null;
    }

    /// <inheritdoc />
    public bool HasPlugin(string name) =>
        _loader.HasPlugin(name) || _manualPlugins.ContainsKey(name);

    /// <inheritdoc />
    public async Task<PluginResult> ExecuteAsync(
        string pluginName,
        PluginRequest request,
        CancellationToken cancellationToken = default)
    {
        // The consent token is set on the ambient scope before anything else runs, so every
        // downstream step of this dispatch (edge route, typed gate, consent middleware) reads the
        // caller's token rather than one left by a previous call on the same flow.
        Abstractions.Consent.ConsentTokenScope.Current = request.ConsentToken;
        Abstractions.PluginCallScope.Current = (pluginName, request.Context);

        var sw = Stopwatch.StartNew();
        // Resolved once up front and never rethrown from, so the audit entry, outcome record and
        // telemetry tags all carry the same operation name even when the inner dispatch throws.
        var actionForAudit = SafeResolveAction(request);
        // A span over every dispatch (plugin, operation, tenant and correlation id).
        using var activity = DispatchActivitySource.StartActivity("plugin.dispatch");
        var invokeSuccess = true;
        PluginResult? result = null;
        string? thrownError = null;
        string? thrownCode = null;
        // Cancellation is expected flow control, not a dispatch failure — no outcome or telemetry is recorded for it.
        var skipOutcome = false;
        try
        {
            result = await ExecuteAsyncInner(pluginName, request, sw, cancellationToken);
            return result;
        }
        catch (Exception ex)
        {
            invokeSuccess = false;
            // Only a cancellation suppresses the outcome record and telemetry; the host-resolution
            // audit entry below is still written for it, with invokeSuccess false.
            skipOutcome = ex is OperationCanceledException;
            thrownError = ExceptionSanitizer.Sanitize(ex);
            thrownCode = ex.GetType().Name;
            // The exception is rethrown after its sanitized message and type name are captured, so
            // the finally block can record them without swallowing the failure.
            throw;
        }
        finally
        {
            // Runs on every path, including cancellation, so the call history always has one
            // "invoke" entry per dispatch.
            RecordHostResolution(pluginName, request.Context, "invoke", actionForAudit, invokeSuccess);
            if (!skipOutcome)
            {
                try
                {
                    // When the inner call threw there is no result, so the error code and message
                    // come from the caught exception; when it returned, a successful result
                    // records no error and a failed one records its own code and message.
                    _outcomeSink.Record(new PluginInvocationOutcome(
                        pluginName,
                        actionForAudit,
                        request.Context.TenantId,
                        request.Context.UserId,
                        result?.Success ?? false,
                        sw.Elapsed,
                        result == null ? thrownCode : (result.Success ? null : result.ErrorCode),
                        result == null ? thrownError : (result.Success ? null : result.Error)));
                }
                catch
                {
                    // observability-only — never let a sink failure break dispatch
                }

                EmitDispatchTelemetry(activity, pluginName, actionForAudit, request, result, thrownCode, thrownError, sw);
            }
        }
    }

    /// <summary>
    /// Tags the dispatch span, increments the dispatch-op counter, records the
    /// duration histogram, and persists a best-effort plugin audit event (all observability-only).
    /// </summary>
    private void EmitDispatchTelemetry(
        Activity? activity,
        string pluginName,
        string operation,
        PluginRequest request,
        PluginResult? result,
        string? thrownCode,
        string? thrownError,
        Stopwatch sw)
    {
        try
        {
            var success = result?.Success ?? false;
            // The outcome tag is derived from the thrown exception's type name, so only exceptions
            // that escape the inner dispatch (the typed path rethrows these two) are tagged
            // "disabled" or "consent_denied"; a failed result is always "failure".
            var outcome = success ? "success"
                : thrownCode == "PluginDisabledException" ? "disabled"
                : thrownCode == "PluginConsentException" ? "consent_denied"
                : "failure";
            var errorMessage = success ? null : (result == null ? thrownError : result.Error);
            var durationMs = sw.Elapsed.TotalMilliseconds;

            // Trace span tags.
            if (activity != null)
            {
                activity.SetTag("plugin", pluginName);
                activity.SetTag("operation", operation);
                activity.SetTag("tenant", request.Context.TenantId);
                activity.SetTag("correlationId", request.CorrelationId);
                activity.SetTag("success", success);
                activity.SetTag("durationMs", durationMs);
                // The span status carries the outcome string, e.g. "consent_denied", so failed
                // dispatches can be filtered by kind in traces.
                if (!success) activity.SetStatus(ActivityStatusCode.Error, outcome);
            }

            var tags = new TagList
            {
                { "plugin", pluginName },
                { "operation", operation },
                { "outcome", outcome }
            };
            // Counter and histogram share one tag set, so ops and durations can be joined on
            // plugin, operation and outcome.
            DispatchOpsCounter.Add(1, tags);
            DispatchDurationHistogram.Record(durationMs, tags);

            if (_dispatchAuditLog != null)
            {
                // The returned task is not awaited, so an audit write neither delays the dispatch
                // nor surfaces its failure here.
                _dispatchAuditLog.LogAsync(new PluginAuditEvent(
                    PluginName: pluginName,
                    EventType: success ? "dispatch_completed" : "dispatch_failed",
                    Details: success ? $"{operation} completed in {durationMs:F0}ms" : $"{operation} {outcome} after {durationMs:F0}ms: {errorMessage}",
                    Timestamp: default,
                    UserId: request.Context.UserId,
                    TenantId: request.Context.TenantId), CancellationToken.None);
            }
        }
        catch
        {
            // telemetry is observability-only — never let it break dispatch
        }
    }

    /// <summary>
    /// Best-effort resolution of the operation/action being dispatched, for the trace span and
    /// the duration histogram's <c>operation</c> tag.
    /// </summary>
    private static string SafeResolveAction(PluginRequest request)
    {
        try
        {
            // A string "action" inside the parameters wins over the declared operation; any other
            // kind, or a throw while reading a disposed document, falls back to the operation
            // string.
            if (request.Parameters != null &&
                request.Parameters.RootElement.TryGetProperty("action", out var action) &&
                action.ValueKind == JsonValueKind.String)
            {
                return action.GetString() ?? request.Operation.ToString();
            }
        }
        catch
        {
            // fall through to the stringified operation
        }

        // OperationString is preferred because it can carry names the Operation enum cannot
        // express.
        return request.OperationString ?? request.Operation.ToString();
    }

    /// <summary>
    /// Bridge-route override for sql-explorer: when the selected connection is edge-reachable,
    /// the operation runs through the delivered sql-explorer plugin on that connection's edge bridge
    /// instead of on Core. <c>disconnect</c> only stops tracking the connection and always succeeds.
    /// Returns <c>null</c> when no edge route applies, so the caller runs on Core as before.
    /// </summary>
    private async Task<PluginResult?> TryBridgeRouteAsync(
        string pluginName, PluginRequest request, Stopwatch sw, CancellationToken ct)
    {
        // Normalizing first means "db:query", "DB_Query" and "query" all take the same route.
        var act = NormalizeSqlAction(SafeResolveAction(request));
        switch (act)
        {
            case "query":
            case "views":
            case "connect":
            case "explain":
            case "describe":
            case "indexes":
            case "procedures":
            case "definition":
            case "triggers":
            case "schema":
            case "tables":
            case "search":
            case "databases":
            case "functions":
            case "relationships":
            case "disconnect":
                break;
            // Any action outside this list, including connection add/remove/rebind, always runs on
            // Core.
            default:
                return null;
        }

        _logger.LogDebug("PD-3: evaluating bridge route for sql-explorer.{Act}", act);

        // Pull the connection id out of the op's parameters; no connection → nothing to route.
        var pe = request.Parameters?.RootElement;
        // A missing, non-string or non-object connection never reaches the bridge; the call then
        // runs on Core.
        if (pe == null || pe.Value.ValueKind != JsonValueKind.Object ||
            !pe.Value.TryGetProperty("connection", out var connEl) || connEl.ValueKind != JsonValueKind.String)
        {
            return null;
        }
        var connection = connEl.GetString();

        var route = await ResolveRouteAsync(request.Context, pluginName, connection, ct).ConfigureAwait(false);
        _logger.LogInformation(
            "PD-3 route for sql-explorer.{Act} conn={Conn}: isEdge={IsEdge} allowLoopback={AllowLoopback} bridgeId={BridgeId} hasConnStr={HasConnStr}",
            act, connection, route.IsEdge, route.AllowLoopback, route.BridgeId ?? "(none)", !string.IsNullOrWhiteSpace(route.ConnectionString));
        // Non-edge connections return null so the caller continues down its normal path instead of
        // treating the call as handled.
        if (!route.IsEdge)
        {
            return null; // an ordinary server connection → local execution on Core
        }

        // A disconnect of an edge connection is purely a Core-side operation: stop tracking it
        // and report success without contacting the bridge.
        if (act == "disconnect")
        {
            // The connection is known non-null here because it was read from a string element; the
            // disconnect is answered before the enable gate and consent check, so it succeeds even
            // for a disabled plugin.
            _edgeActivity?.MarkInactive(request.Context, connection!);
            return PluginResult.Ok(SafeJson.Parse("""{"disconnected":true}"""),
                pluginName, request.Operation, sw.Elapsed);
        }

        var bridgeRef = route.EdgeRef;
        // An edge route without an address fails the call rather than falling back to Core, since
        // Core cannot reach the customer's database.
        if (string.IsNullOrEmpty(bridgeRef))
        {
            return PluginResult.Fail(
                $"Connection '{connection}' is edge-reachable but has no edge address.",
                "MISSING_EDGE_REF", pluginName, request.Operation, sw.Elapsed);
        }

        // The per-plugin enable gate applies to the edge path as well.
        if (_pluginStateService is not null
            && !await _pluginStateService.IsEnabledAsync(pluginName, ct).ConfigureAwait(false))
        {
            // Thrown rather than returned as a failed result, so the outer telemetry tags the
            // outcome "disabled".
            throw new PluginDisabledException(pluginName);
        }

        // Manifest-declared consent is enforced at this dispatch boundary too.
        var manifest = _loader.GetManifest(pluginName);
        // Without a loader manifest no consent check is made on the edge path; the native path
        // would instead resolve a fallback manifest.
        if (manifest != null)
        {
            await _consentMiddleware.EnsureConsentAsync(pluginName, act, manifest, ct,
                request.Context.UserId, request.CorrelationId, request.Context.TenantId,
                request.Context.CallerChannel, false).ConfigureAwait(false);
        }

        // pe is known non-null here because the connection property was read from it above.
        return await ExecuteViaDeliveredEdgeAsync(act, connection!, bridgeRef, route, pe.Value,
            pluginName, request, sw, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Runs the sql-explorer operation on the edge bridge through the delivered plugin and turns
    /// its result back into a <see cref="PluginResult"/>: the database list for <c>connect</c>,
    /// the description verbatim for <c>describe</c>, a row collection for catalog operations and
    /// a reconstituted row set for <c>query</c>/<c>explain</c>.
    /// </summary>
    private async Task<PluginResult> ExecuteViaDeliveredEdgeAsync(
        string act, string connection, string bridgeRef, BridgeRouteResolver.Route route,
        JsonElement pe, string pluginName, PluginRequest request, Stopwatch sw, CancellationToken ct)
    {
        // The edge plugin rebuilds its provider from the connection string, so without one there
        // is nothing to send.
        if (string.IsNullOrWhiteSpace(route.ConnectionString))
        {
            return PluginResult.Fail(
                $"Connection '{connection}' has no stored credentials. Re-add it as an edge connection with a connectionString.",
                "EDGE_NO_CREDENTIALS",
                pluginName, request.Operation, sw.Elapsed);
        }

        // The edge plugin rebuilds a provider from the connection string and runs the operation there.
        var opArgsJson = act switch
        {
            "connect" => System.Text.Json.JsonSerializer.Serialize(new
            {
                connectionString = route.ConnectionString,
                provider = route.Provider,
                options = new { allowLoopback = route.AllowLoopback }
            }, SafeJson.CamelCase),
            "query" or "explain" => BuildEdgeQueryPayload(pe, route.ConnectionString, route.Provider, route.AllowLoopback),
            _ => BuildEdgeCatalogPayload(pe, route.ConnectionString, route.Provider, route.AllowLoopback)
        };

        // The gateway is non-null here because ExecuteAsyncInner only calls the edge route when it
        // is set; the plugin name sent to the bridge is fixed to "sql-explorer".
        var r = await _bridgeGateway!.ExecutePluginOpOnBridgeAsync(
            request.Context.UserId, "sql-explorer", act, opArgsJson, bridgeRef, route.BridgeId, ct)
            .ConfigureAwait(false);

        if (!r.Success)
        {
            // The connection string is never logged; only the connection id, edge address and
            // bridge id are.
            _logger.LogWarning(
                "S4c edge op FAILED act={Act} conn={Conn} ref={Ref} targetBridgeId={BridgeId} user={User} code={Code} error={Error}",
                act,
                connection,
                bridgeRef,
                route.BridgeId ?? "(unbound)",
                request.Context.UserId,
                r.ErrorCode ?? "BRIDGE_PLUGIN_ERROR",
                r.ErrorMessage ?? "(none)");

            return PluginResult.Fail(
                r.ErrorMessage ?? "Bridge plugin op failed.",
                r.ErrorCode ?? "BRIDGE_PLUGIN_ERROR",
                pluginName, request.Operation, sw.Elapsed);
        }

        // "connect": read the edge's database list, mark the connection active and return the result as-is.
        if (act == "connect")
        {
            // An empty result is treated as an empty object, so a connect with no database list
            // still succeeds with an empty list.
            var connDoc = SafeJson.Parse(string.IsNullOrWhiteSpace(r.ResultJson) ? "{}" : r.ResultJson);
            var databases = new List<string>();
            if (connDoc.RootElement.ValueKind == JsonValueKind.Object &&
                connDoc.RootElement.TryGetProperty("databases", out var dbs) &&
                dbs.ValueKind == JsonValueKind.Array)
            {
                // Non-string entries in the database list are dropped rather than failing the
                // connect.
                databases.AddRange(dbs.EnumerateArray()
                    .Where(e => e.ValueKind == JsonValueKind.String)
                    .Select(e => e.GetString()!));
            }

            // The connection is marked active only after the bridge reported success.
            _edgeActivity?.MarkActive(request.Context, connection, DateTimeOffset.UtcNow, databases);

            return PluginResult.Ok(connDoc, pluginName, request.Operation, sw.Elapsed);
        }

        // "describe" returns the remote schema description verbatim.
        if (act == "describe")
        {
            var describeDoc = SafeJson.Parse(string.IsNullOrWhiteSpace(r.ResultJson) ? "{}" : r.ResultJson);
            return PluginResult.Ok(describeDoc, pluginName, request.Operation, sw.Elapsed);
        }

        bool queryLikeBranch = act is "query" or "explain";
        if (!queryLikeBranch)
        {
            // Catalog operations return an array; each element becomes one row of the collection.
            var catalogRows = new List<JsonDocument>();
            try
            {
                // The parsed document is disposed at the end of the block, so each row is copied
                // into its own document first.
                using var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(r.ResultJson) ? "[]" : r.ResultJson);
                // A non-array result yields an empty collection, not an error.
                if (doc.RootElement.ValueKind == JsonValueKind.Array)
                {
                    foreach (var rowEl in doc.RootElement.EnumerateArray())
                    {
                        catalogRows.Add(SafeJson.Parse(rowEl.GetRawText()));
                    }
                }
            }
            catch (JsonException ex)
            {
                return PluginResult.Fail(
                    $"Bridge returned an unparseable catalog result: {ex.Message}",
                    "BRIDGE_RESULT_PARSE_ERROR",
                    pluginName, request.Operation, sw.Elapsed);
            }

            _logger.LogInformation(
                "S6 tail: routed sql-explorer {Act} on '{Conn}' to the delivered edge plugin ({Rows} row(s))",
                act, connection, catalogRows.Count);

            // Total, offset and page size all equal the row count, since the edge returns one
            // unpaged page.
            return PluginResult.Collection(catalogRows, catalogRows.Count, 0, catalogRows.Count, null,
                pluginName, request.Operation, sw.Elapsed);
        }

        // The edge query result is a `{columns,rows}` object; rebuild it as one JSON object per row.
        var queryRows = new List<JsonDocument>();
        try
        {
            using var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(r.ResultJson) ? "{}" : r.ResultJson);
            var root = doc.RootElement;
            // Null column names become empty strings, so two null names map to the same key and
            // the later value wins.
            var cols = root.TryGetProperty("columns", out var cEl) && cEl.ValueKind == JsonValueKind.Array
                ? cEl.EnumerateArray().Select(e => e.GetString() ?? "").ToList()
                : new List<string>();

            if (root.TryGetProperty("rows", out var rEl) && rEl.ValueKind == JsonValueKind.Array)
            {
                foreach (var rowEl in rEl.EnumerateArray())
                {
                    // Rows that are not arrays are skipped.
                    if (rowEl.ValueKind != JsonValueKind.Array) continue;
                    var values = rowEl.EnumerateArray().ToList();
                    var dict = new Dictionary<string, object?>();
                    // Extra values beyond the column count, or missing ones, are dropped, e.g. 3
                    // columns and a 2-value row give a 2-key row.
                    for (int i = 0; i < cols.Count && i < values.Count; i++)
                    {
                        // Strings keep their text, nulls stay null, and numbers, booleans and
                        // nested values are carried as their raw JSON text, so a number 5 comes
                        // back as the string "5".
                        dict[cols[i]] = values[i].ValueKind == JsonValueKind.Null
                            ? null
                            : values[i].ValueKind == JsonValueKind.String
                                ? (object)values[i].GetString()!
                                : values[i].GetRawText();
                    }
                    queryRows.Add(SafeJson.Parse(JsonSerializer.Serialize(dict, SafeJson.CamelCase)));
                }
            }
        }
        catch (JsonException ex)
        {
            return PluginResult.Fail(
                $"Bridge returned an unparseable result: {ex.Message}",
                "BRIDGE_RESULT_PARSE_ERROR",
                pluginName, request.Operation, sw.Elapsed);
        }

        _logger.LogInformation(
            "S4c: routed sql-explorer query on '{Conn}' to the delivered edge plugin (ref '{Ref}', {Rows} row(s))",
            connection, bridgeRef, queryRows.Count);

        return PluginResult.Collection(queryRows, queryRows.Count, 0, queryRows.Count, null,
            pluginName, request.Operation, sw.Elapsed);
    }

    /// <summary>
    /// Resolves the connection's route from the user's stored sql-explorer credentials via
    /// <see cref="BridgeRouteResolver"/>; without credentials the connection runs on the server.
    /// </summary>
    private async Task<BridgeRouteResolver.Route> ResolveRouteAsync(
        ScopeContext context, string pluginName, string? connection, CancellationToken ct)
    {
        // The resolver is non-null on every caller path because both callers check it first.
        var creds = await _credentialResolver!.GetAsync<Dictionary<string, object?>>(
            context, pluginName, ct).ConfigureAwait(false);
        if (creds == null)
        {
            return BridgeRouteResolver.Server;
        }

        // The credentials dictionary is round-tripped through camel-case JSON so the resolver
        // reads the same property names as stored.
        var doc = JsonDocument.Parse(JsonSerializer.Serialize(creds, SafeJson.CamelCase));
        try
        {
            return BridgeRouteResolver.Resolve(doc.RootElement, connection);
        }
        finally
        {
            doc.Dispose();
        }
    }

    /// <summary>
    /// Strips a <c>db:</c> or <c>db_</c> prefix from the action and lower-cases it.
    /// </summary>
    private static string NormalizeSqlAction(string action)
    {
        // Only the first matching prefix is stripped, e.g. "db:db_x" becomes "db_x".
        var normalized = action.StartsWith("db:", StringComparison.OrdinalIgnoreCase)
            ? action["db:".Length..]
            : action.StartsWith("db_", StringComparison.OrdinalIgnoreCase)
                ? action["db_".Length..]
                : action;

        return normalized.ToLowerInvariant();
    }

    // Connection→bridge affinity: sql-explorer add/remove/rebind of edge connections are mirrored
    // into IBridgeConnectionRegistry, and on any change the user's bridge assignment is re-pushed.

    /// <summary>
    /// Returns the connection's current <c>(edgeRef, bridgeId)</c> binding as resolved
    /// BEFORE a rebind/remove is executed, so the registry can drop the right entry. Only meaningful
    /// for rebind/remove of an edge connection; returns null otherwise.
    /// </summary>
    private async Task<(string EdgeRef, string? BridgeId)?> CapturePriorEdgeBindingAsync(
        string pluginName, string action, PluginRequest request, CancellationToken ct)
    {
        // Without a registry or resolver there is nothing to update later, so the lookup is
        // skipped.
        if (_bridgeConnections == null || _credentialResolver == null ||
            !string.Equals(pluginName, "sql-explorer", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }
        var normalized = NormalizeSqlAction(action);
        // add_connection needs no prior binding because there is nothing to drop yet.
        if (normalized != "remove_connection" && normalized != "rebind_connection")
        {
            return null;
        }

        if (request.Parameters?.RootElement is not { ValueKind: JsonValueKind.Object } pe ||
            !pe.TryGetProperty("connection", out var connEl) || connEl.ValueKind != JsonValueKind.String)
        {
            return null;
        }
        var connectionId = connEl.GetString();
        if (string.IsNullOrEmpty(connectionId))
        {
            return null;
        }

        var route = await ResolveRouteAsync(request.Context, pluginName, connectionId, ct).ConfigureAwait(false);
        if (!route.IsEdge || string.IsNullOrEmpty(route.EdgeRef))
        {
            return null;
        }
        // EdgeRef is non-empty here by the check above.
        return (route.EdgeRef!, route.BridgeId);
    }

    private async Task RecordBridgeConnectionAsync(
        string pluginName, string action, PluginRequest request,
        (string EdgeRef, string? BridgeId)? prior, CancellationToken ct)
    {
        if (_bridgeConnections == null ||
            !string.Equals(pluginName, "sql-explorer", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        var act = NormalizeSqlAction(action);
        if (act is not ("add_connection" or "remove_connection" or "rebind_connection"))
        {
            return;
        }

        var tenant = request.Context.TenantId;
        var sub = request.Context.UserId;
        var changed = false;

        try
        {
            if (act == "add_connection")
            {
                // For an add, the edge address and bridge come from the request parameters since
                // the connection is not yet stored.
                var edgeRef = BridgeRouteResolver.ResolveEdgeRefFromParams(request.Parameters?.RootElement);
                if (!string.IsNullOrEmpty(edgeRef))
                {
                    var bridgeId = BridgeRouteResolver.ResolveBridgeIdFromParams(request.Parameters?.RootElement);
                    await _bridgeConnections.AddAsync(tenant, sub, edgeRef, bridgeId, ct).ConfigureAwait(false);
                    changed = true;
                }
            }
            else if (act == "rebind_connection" && prior is { EdgeRef: { Length: > 0 } })
            {
                // A re-point onto a different bridge replaces the old (edgeRef, bridge) entry,
                // even when the edge address stays the same.
                var newBridge = BridgeRouteResolver.ResolveBridgeIdFromParams(request.Parameters?.RootElement);
                // Bridge ids are compared case-insensitively, so a rebind that only changes case
                // is treated as unchanged.
                if (!string.Equals(prior.Value.BridgeId, newBridge, StringComparison.OrdinalIgnoreCase))
                {
                    // Remove comes before add so the registry never holds both the old and the new
                    // binding for the same edge address.
                    await _bridgeConnections.RemoveAsync(tenant, sub, prior.Value.EdgeRef, prior.Value.BridgeId, ct)
                        .ConfigureAwait(false);
                    await _bridgeConnections.AddAsync(tenant, sub, prior.Value.EdgeRef, newBridge, ct)
                        .ConfigureAwait(false);
                    _edgeActivity?.MarkInactive(request.Context, prior.Value.EdgeRef);
                    changed = true;
                }
                // else: rebind to the SAME bridge — binding unchanged, nothing to push.
            }
            else if (prior is { EdgeRef: { Length: > 0 } })
            {
                await _bridgeConnections.RemoveAsync(tenant, sub, prior.Value.EdgeRef, prior.Value.BridgeId, ct)
                    .ConfigureAwait(false);
                _edgeActivity?.MarkInactive(request.Context, prior.Value.EdgeRef);
                changed = true;
            }
        }
        catch (Exception ex)
        {
            // A registry-tracking failure must never turn a successful connection mutation
            // into a reported dispatch failure.
            _logger.LogWarning(ex, "TE-1: failed to update bridge connection registry for {Plugin}.{Action}",
                pluginName, act);
            // A registry failure also skips the assignment push, since the registry may now be
            // partly updated.
            return;
        }

        // The assignment is pushed only when the registry actually changed.
        if (changed && _assignmentNotifier != null)
        {
            try
            {
                await _assignmentNotifier.NotifyAssignmentChangedAsync(tenant, sub, ct).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "TE-2: failed to push refreshed bridge assignment for {Tenant}/{Sub}",
                    tenant, sub);
            }
        }
    }

    private async Task<PluginResult> ExecuteAsyncInner(
      string pluginName,
      PluginRequest request,
      Stopwatch sw,
      CancellationToken cancellationToken)
  {
    // The plugin's relational database exists before any bridge-route/execute step below sees this op.
    if (_dbProvisioner != null)
    {
      // Provisioning is keyed by the manifest's effective key and tenant, and only plugins
      // declaring storage:relational pay for this call.
      var manifest = _loader.GetManifest(pluginName);
      if (manifest != null && DeclaresRelationalCapability(manifest))
      {
        try
        {
          await _dbProvisioner.EnsureProvisionedAsync(manifest.EffectiveKey, request.Context.TenantId, cancellationToken)
            .ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
          throw;
        }
        catch (Exception ex)
        {
          _logger.LogError(ex,
            "storage:relational provisioning failed for {Plugin} (tenant {Tenant})",
            pluginName, request.Context.TenantId);
          return PluginResult.Fail(
            "Relational storage could not be provisioned for this plugin.",
            "RELATIONAL_PROVISION_FAILED",
            pluginName, request.Operation, sw.Elapsed);
        }
      }
    }

    // If the user selected an edge-reachable connection, run the command on that
    // connection's bridge instead of Core. A not-null result means "handled on the edge".
    if (_bridgeGateway != null && _credentialResolver != null &&
        string.Equals(pluginName, "sql-explorer", StringComparison.OrdinalIgnoreCase))
    {
      // Runs before typed dispatch, so an edge-routed sql-explorer call never reaches the
      // resolver, consent gate or redaction and spill filters.
      var routed = await TryBridgeRouteAsync(pluginName, request, sw, cancellationToken).ConfigureAwait(false);
      if (routed != null)
      {
        return routed;
      }
    }

    // When the plugin publishes an IPluginCommandResolver, route through the typed dispatcher.
    if (_typedDispatcher != null && _resolvers.TryGetValue(pluginName, out var resolver))
    {
      var action = ResolveActionFromRequest(request);
      IPluginCommand? command;
      try
      {
        // A resolver may return null to decline the action; a throw means it recognized the action
        // but could not bind its arguments.
        command = resolver.TryCreate(action, ParametersOrEmpty(request), request.Context);
      }
      catch (Exception bindEx)
      {
        // A command that cannot be built from its arguments fails with the action name and reason.
        _logger.LogDebug(bindEx, "Typed dispatch: {Plugin}.{Operation} could not be built from its arguments",
          pluginName, action);
        sw.Stop();
        return PluginResult.Fail(
          $"'{action}' could not be built from the supplied arguments: {bindEx.Message}",
          "INVALID_ARGUMENTS",
          pluginName, request.Operation, sw.Elapsed);
      }

      if (command != null)
      {
        _logger.LogDebug(
          "Typed dispatch: {Plugin}.{Operation} → {CommandType}",
          pluginName, action, command.GetType().Name);

        try
        {
          // Consent is enforced BEFORE anything executes.
          if (_consentGate != null)
          {
            // The gate runs after the command is built but before any side effect, including the
            // prior-binding lookup.
            await _consentGate.EnforceAsync(pluginName, action, request.Context.UserId,
              request.CorrelationId, cancellationToken, request.Context.TenantId,
              request.Context.CallerChannel).ConfigureAwait(false);
          }

          // Capture the connection's prior edge binding BEFORE a rebind/remove mutates the store.
          var priorEdgeBinding = await CapturePriorEdgeBindingAsync(
            pluginName, action, request, cancellationToken).ConfigureAwait(false);

          await _typedDispatcher.SendAsync(command, cancellationToken).ConfigureAwait(false);
          // The result is read from the command after the handler has run, so the handler reports
          // through the command object.
          var typedResult = PluginSandboxDispatcher.ConvertToPluginResult(command, pluginName);

          // Mirror add/remove/rebind into the connection→bridge registry (best-effort).
          await RecordBridgeConnectionAsync(pluginName, action, request, priorEdgeBinding, cancellationToken)
            .ConfigureAwait(false);

          // Response redaction and payload spill apply to typed results as well.
          if (_redactionFilter != null)
          {
            // On the typed path the filters are keyed by plugin name, unlike the native path which
            // uses the manifest key; a filter throw here becomes a HANDLER_ERROR failure.
            typedResult = await _redactionFilter.ApplyAsync(typedResult, pluginName, cancellationToken);
          }

          if (_spillFilter != null)
          {
            typedResult = _spillFilter.Apply(typedResult, pluginName);
          }

          return typedResult;
        }
        catch (Abstractions.Dispatch.PluginDisabledException)
        {
          // Disabled and consent exceptions are rethrown so the outer telemetry tags them
          // "disabled" and "consent_denied" instead of "failure".
          throw;
        }
        catch (Abstractions.Dispatch.PluginConsentException)
        {
          throw;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
          // Handler exceptions become structured failures.
          // Pull ErrorCode off the exception if it has one; else fall back to a generic code.
          var code = ex.GetType().GetProperty("ErrorCode")?.GetValue(ex)?.ToString() ?? "HANDLER_ERROR";
          return PluginResult.Fail(ex.Message, code, pluginName, request.Operation, sw.Elapsed);
        }
      }
      // If the resolver declined (null), fall through to the untyped path.
    }

    // Find plugin --- native plugins are loaded as IPlugin instances
    var plugin = GetPlugin(pluginName);
    if (plugin == null)
      return PluginResult.Fail($"Plugin '{pluginName}' not found", "PLUGIN_NOT_FOUND", pluginName, request.Operation, sw.Elapsed);

    // Check if operation is supported
    if (!plugin.SupportedOperations.Contains(request.Operation))
    {
      return PluginResult.Fail(
        $"Plugin '{pluginName}' does not support operation '{request.Operation}'",
        "OPERATION_NOT_SUPPORTED", pluginName, request.Operation, sw.Elapsed);
    }

    // Populate credentials/config if caller didn't supply them and we have resolvers.
    if (request.ResolvedCredentials == null && _credentialResolver != null)
    {
      var resolvedDoc = await TryResolveCredentials(request.Context, pluginName, cancellationToken);
      if (resolvedDoc != null)
      {
        // Host-side OAuth token refresh: an expired access token is refreshed before the
        // credentials are handed to the plugin; otherwise they pass through unchanged.
        if (_tokenRefresh != null)
        {
          try
          {
            var refresh = await _tokenRefresh.EnsureValidTokenAsync(
              request.Context, pluginName, resolvedDoc, cancellationToken);
            if (refresh.WasRefreshed)
            {
              _logger.LogInformation(
                "Host refreshed expired OAuth token for {Plugin} (user {User})",
                pluginName, request.Context.UserId);
            }
            // When no refresh was needed the service hands back credentials for the plugin to use,
            // so this replaces resolvedDoc in both cases.
            resolvedDoc = refresh.Credentials;
          }
          catch (Exception refreshEx)
          {
            // Never fail the dispatch because the refresh step threw — the plugin
            // will surface its own auth error against the (possibly expired) token instead.
            _logger.LogWarning(refreshEx,
              "OAuth token refresh threw for {Plugin}; using resolved token as-is", pluginName);
          }
        }

        // The request record is copied, so the caller's request keeps its own credentials field.
        request = request with { ResolvedCredentials = resolvedDoc };
        _logger.LogInformation(
          "Host resolved credentials for {Plugin} (user {User}, tenant {Tenant})",
          pluginName, request.Context.UserId, request.Context.TenantId);
      }
      else
      {
        _logger.LogWarning(
          "Host could not resolve credentials for {Plugin} (user {User}, tenant {Tenant})",
          pluginName, request.Context.UserId, request.Context.TenantId);
      }
    }

    // Config resolution is independent of credentials and runs even when credentials could not be
    // resolved.
    if (request.ResolvedConfig == null && _configService != null)
    {
      var resolvedConfigDoc = await TryResolveConfig(request.Context, pluginName, cancellationToken);
      if (resolvedConfigDoc != null)
        request = request with { ResolvedConfig = resolvedConfigDoc };
    }

    _logger.LogDebug(
      "Executing {PluginType} plugin {Plugin} operation {Operation} (correlation: {CorrelationId})",
      plugin.Type, pluginName, request.Operation, request.CorrelationId);

    // Execute with consent checking
    PluginResult result;
    try
    {
      // Use the loader's manifest if available, else resolve one from the plugin assembly.
      var consentManifest = _loader.GetManifest(pluginName)
        ?? ResolveManifestFallback(plugin);
      result = await _consentMiddleware
        .ExecuteWithConsentAsync(plugin, request, consentManifest, cancellationToken);
    }
    catch (OperationCanceledException)
    {
      // On this path cancellation becomes a CANCELLED failure result rather than an exception, so
      // the outer dispatch does record an outcome and telemetry for it.
      sw.Stop();
      return PluginResult.Fail("Operation was cancelled", "CANCELLED", pluginName, request.Operation, sw.Elapsed);
    }
    catch (Exception ex)
    {
      sw.Stop();
      _logger.LogError(ex,
        "Plugin {Plugin} operation {Operation} failed: {Error}",
        pluginName, request.Operation, ex.Message);

      // Sanitize the exception message before it reaches the response.
      return PluginResult.Fail(
        ExceptionSanitizer.Sanitize(ex), "EXECUTION_ERROR", pluginName, request.Operation, sw.Elapsed);
    }

    // Redaction + spill apply to the native plugin branch too.
    result = await ApplyRedactionAsync(result, pluginName, cancellationToken);
    result = ApplySpillFilter(result, pluginName);

    sw.Stop();
    _logger.LogDebug(
      "Plugin {Plugin} operation {Operation} completed in {Duration}ms (success: {Success})",
      pluginName, request.Operation, sw.ElapsedMilliseconds, result.Success);

        // Duration is overwritten with the stopped elapsed time, which includes redaction and
        // spill.
        return result with { Duration = sw.Elapsed };
    }

    /// <summary>
    /// Applies the response-redaction filter on the native dispatch branch, keyed by the
    /// plugin's manifest key (or its name when no manifest is registered).
    /// </summary>
    private async Task<PluginResult> ApplyRedactionAsync(
        PluginResult result, string pluginName, CancellationToken ct)
    {
        if (_redactionFilter == null) return result;
        try
        {
            // Redaction and spill on this path are keyed by the manifest's Key, falling back to
            // the plugin name.
            var manifestKey = _loader.GetManifest(pluginName)?.Key ?? pluginName;
            return await _redactionFilter.ApplyAsync(result, manifestKey, ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // A filter failure fails the call, so an unredacted result never reaches the caller.
            _logger.LogWarning(ex,
                "Redaction filter failed for plugin {Plugin}. Failing the call.", pluginName);
            // On a filter failure the result is withheld and a failure result is returned.
            return PluginResult.Fail($"Response redaction failed for plugin '{pluginName}'.", "EXECUTION_ERROR",
                pluginName, result.Operation, result.Duration);
        }
    }

    private async Task<System.Text.Json.JsonDocument?> TryResolveCredentials(
        ScopeContext context, string pluginName, CancellationToken ct)
    {
      // Each resolve attempt is recorded in the plugin's call history.
      var ok = true;
      try
      {
        // Invalidate the credential cache before reading, so credentials written outside the
        // resolver's normal path are seen on this read.
        _credentialResolver!.InvalidateCache(context, pluginName);
        var resolved = await _credentialResolver.GetAsync<Dictionary<string, object?>>(context, pluginName, ct);
        _logger.LogInformation(
          "TryResolveCredentials({Plugin}, {User}): result={Count}",
          pluginName, context.UserId, resolved?.Count ?? -1);
        // An empty credential set is treated like none, so the plugin receives null rather than an
        // empty object.
        if (resolved == null || resolved.Count == 0) return null;

        var json = System.Text.Json.JsonSerializer.Serialize(resolved, SafeJson.CamelCase);
        return JsonDocument.Parse(json);
      }
      catch (Exception ex)
      {
        ok = false;
        _logger.LogWarning(ex, "Credential resolution exception for {Plugin}/{User}",
          pluginName, context.UserId);
        return null;
      }
      finally
      {
        RecordHostResolution(pluginName, context, "credentials", "get", ok);
      }
    }

    private async Task<System.Text.Json.JsonDocument?> TryResolveConfig(
        ScopeContext context, string pluginName, CancellationToken ct)
    {
      // Each config read is recorded in the plugin's call history.
      var ok = true;
      try
      {
        var config = await _configService!.GetAllAsync(pluginName, context);
        _logger.LogDebug(
          "TryResolveConfig({Plugin}, {User}): result={Count}",
          pluginName, context.UserId, config.Count);
        // An empty config is treated like none, so ResolvedConfig stays null.
        if (config.Count == 0) return null;

        var json = System.Text.Json.JsonSerializer.Serialize(config, SafeJson.CamelCase);
        return JsonDocument.Parse(json);
      }
      catch (Exception ex)
      {
        ok = false;
        _logger.LogWarning(ex, "Config resolution exception for {Plugin}/{User}",
          pluginName, context.UserId);
        return null;
      }
      finally
      {
        RecordHostResolution(pluginName, context, "config", "get-all", ok);
      }
    }

    /// <summary>
    /// Feeds the plugin's call history.
    /// Strictly best-effort: a recording failure must never fail a dispatch.
    /// </summary>
    private void RecordHostResolution(string pluginName, ScopeContext context, string resource, string operation, bool success)
    {
      if (_auditRing == null) return;
      try
      {
        _auditRing.Record(pluginName, new PluginCallAuditEntry(
          TimestampUtc: DateTime.UtcNow,
          Resource: resource,
          Operation: operation,
          ScopeUserId: context.UserId ?? string.Empty,
          Success: success));
      }
      catch
      {
        // Telemetry is observability-only — never let it break credential/config resolution.
      }
    }

    /// <summary>
    /// Applies the response-spill filter so an oversized in-process native result gets the
    /// same spill safeguard as other responses.
    /// </summary>
    private PluginResult ApplySpillFilter(PluginResult result, string pluginName)
    {
        if (_spillFilter == null) return result;
        var manifestKey = _loader.GetManifest(pluginName)?.Key ?? pluginName;
        return _spillFilter.Apply(result, manifestKey);
    }

    /// <inheritdoc />
    public void Register(IPlugin plugin)
    {
        // Names are matched case-insensitively, so "Foo" and "foo" cannot both be registered; the
        // first registration wins.
        if (_manualPlugins.TryAdd(plugin.Name, plugin))
        {
            _logger.LogInformation("Registered plugin {Plugin} v{Version}", plugin.Name, plugin.Version);
            // Its manifest is found now, not at its first dispatch, so listings and the action
            // catalog see the operations it declares.
            if (_loader.GetManifest(plugin.Name) is null) ResolveManifestFallback(plugin);
            _loader.NotifyPluginsChanged(PluginLoaderChangeType.Loaded, plugin.Name);
        }
        else
        {
            _logger.LogWarning("Plugin {Plugin} already registered, skipping", plugin.Name);
        }
    }

    /// <inheritdoc />
    public void Unregister(string name)
    {
        if (_manualPlugins.TryRemove(name, out _))
        {
            _logger.LogInformation("Unregistered plugin {Plugin}", name);
            // No notification is sent when the name was not registered.
            _loader.NotifyPluginsChanged(PluginLoaderChangeType.Unloaded, name);
        }
    }

    /// <summary>
    /// Returns a manifest for a plugin that the loader has none for: first an embedded manifest
    /// in the plugin assembly, then plugin.json next to the assembly. A found manifest is
    /// registered via <see cref="IPluginLoader.RegisterManifest"/>; otherwise a synthetic
    /// manifest is returned.
    /// </summary>
    private PluginManifest ResolveManifestFallback(IPlugin plugin)
    {
        // 1. Embedded resource inside the plugin assembly itself.
        try
        {
            var pluginAssembly = plugin.GetType().Assembly;
            if (ManifestLoader.TryLoadFromAssembly(pluginAssembly, out var embeddedManifest)
                && embeddedManifest != null
                && string.Equals(embeddedManifest.EffectiveKey, plugin.Name, StringComparison.OrdinalIgnoreCase))
            {
                _loader.RegisterManifest(plugin.Name, embeddedManifest);
                _logger.LogInformation(
                    "Loaded embedded manifest for plugin {Plugin} from embedded resource", plugin.Name);
                return embeddedManifest;
            }

            // 2. Disk fallback.
            var assemblyDir = System.IO.Path.GetDirectoryName(pluginAssembly.Location);
            if (assemblyDir != null)
            {
                var manifestPath = System.IO.Path.Combine(assemblyDir, "plugin.json");
                if (System.IO.File.Exists(manifestPath))
                {
                    var json = System.IO.File.ReadAllText(manifestPath);
                    var manifest = JsonSerializer.Deserialize<PluginManifest>(json, s_manifestJsonOptions);
                    if (manifest != null
                        && string.Equals(manifest.EffectiveKey, plugin.Name, StringComparison.OrdinalIgnoreCase))
                    {
                        // Registering the manifest means later dispatches find it through the
                        // loader and skip this lookup.
                        _loader.RegisterManifest(plugin.Name, manifest);
                        _logger.LogInformation(
                            "Auto-loaded manifest for DI-registered plugin {Plugin} from {Path}",
                            plugin.Name, manifestPath);
                        return manifest;
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // Any lookup failure, such as malformed plugin.json, falls through to the synthetic
            // manifest instead of failing the dispatch.
            _logger.LogWarning(ex, "Failed to auto-load manifest for plugin {Plugin}", plugin.Name);
        }

        _logger.LogWarning(
            "No manifest found for plugin {Plugin} — using synthetic manifest with default consent",
            plugin.Name);

        // Return a synthetic manifest so the middleware has something to work with,
        // with no operation categories and no capabilities.
        return new PluginManifest
        {
            Name = plugin.Name,
            Key = plugin.Name,
            Version = plugin.Version ?? "0.0.0",
            Type = "native",
            Entrypoint = ((Abstractions.IPlugin)plugin).GetType().Assembly.GetName().Name + ".dll",
            Hash = new ManifestHash { Algorithm = "none", Value = "synthetic" },
            TrustLevel = TrustLevel.Community,
            OperationCategories = [],
            Capabilities = []
        };
    }

    /// <summary>
    /// True if the plugin's manifest declares the <c>storage:relational</c> capability —
    /// the gate for per-invocation relational-database provisioning.
    /// </summary>
    private static bool DeclaresRelationalCapability(PluginManifest manifest)
        => manifest.Capabilities is { } capabilities
           && capabilities.Any(c => string.Equals(c, "storage:relational", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Returns the request's parameters root when it is a JSON object, else an empty object,
    /// so typed commands always bind against an object.
    /// </summary>
    internal static JsonElement ParametersOrEmpty(PluginRequest request)
    {
        // A non-object root (array, string, number) is treated like no parameters, so a resolver
        // always sees an object; the shared empty document is never disposed because it is static
        // and read-only.
        var e = request?.Parameters?.RootElement; return e is { ValueKind: JsonValueKind.Object } d ? d : EmptyParameters.RootElement;
    }

    /// <summary>
    /// Resolves the action string from the request: the parameters' "action" field first,
    /// else the OperationString with ':' replaced by '_', else the operation name; lower-cased.
    /// </summary>
    private static string ResolveActionFromRequest(PluginRequest request)
    {
        if (request.Parameters is { } parameters &&
            parameters.RootElement.ValueKind == JsonValueKind.Object)
        {
            if (parameters.RootElement.TryGetProperty("action", out var actionProp) &&
                actionProp.ValueKind == JsonValueKind.String)
            {
                var action = actionProp.GetString();
                if (!string.IsNullOrEmpty(action))
                {
                    return action.ToLowerInvariant();
                }
            }
        }

        if (!string.IsNullOrEmpty(request.OperationString))
        {
            // Colons become underscores so "db:tables" resolves as "db_tables".
            return request.OperationString.Replace(':', '_').ToLowerInvariant();
        }
        return request.Operation.ToString().ToLowerInvariant();
    }

    /// <summary>
    /// Builds the edge payload for <c>query</c>/<c>explain</c>: the SQL text, an optional
    /// positive row cap, optional named parameters, and the connection details.
    /// </summary>
    internal static string BuildEdgeQueryPayload(
        JsonElement pe, string? connectionString, string? provider, bool allowLoopback)
    {
        var sql = pe.TryGetProperty("sql", out var sqlEl) && sqlEl.ValueKind == JsonValueKind.String
            ? sqlEl.GetString() ?? ""
            : "";

        // Non-positive, fractional or out-of-range row caps are dropped, leaving the limit to the
        // edge.
        int? maxRows = pe.TryGetProperty("maxRows", out var mrEl) && mrEl.ValueKind == JsonValueKind.Number
                       && mrEl.TryGetInt32(out var mr) && mr > 0
            ? mr
            : null;

        // Parameters are forwarded only as a JSON object; arrays and other kinds are dropped.
        object? @params = pe.TryGetProperty("params", out var pEl) && pEl.ValueKind == JsonValueKind.Object
            ? pEl
            : null;

        return System.Text.Json.JsonSerializer.Serialize(new
        {
            query = sql,
            maxRows,
            @params,
            connectionString,
            provider,
            options = new { allowLoopback }
        }, SafeJson.CamelCase);
    }

    /// <summary>
    /// Builds the edge payload for catalog operations: optional schema, table, name, pattern,
    /// kind and database filters, optional paging, and the connection details.
    /// </summary>
    internal static string BuildEdgeCatalogPayload(
        JsonElement pe, string? connectionString, string? provider, bool allowLoopback)
    {
        var schemaFilter = TryOptString(pe, "schema");
        var tableName = TryOptString(pe, "table");
        var nameFilter = TryOptString(pe, "name");
        var pattern = TryOptString(pe, "pattern");
        var kind = TryOptString(pe, "kind");
        var database = TryOptString(pe, "database");

        // Pagination — accepts JSON numbers and numeric strings.
        int? skip = TryOptInt(pe, "skip");
        int? take = TryOptInt(pe, "take");

        return System.Text.Json.JsonSerializer.Serialize(new
        {
            schema = schemaFilter,
            table = tableName,
            name = nameFilter,
            pattern,
            kind,
            database,
            offset = skip,
            limit = take,
            connectionString,
            provider,
            options = new { allowLoopback }
        }, SafeJson.CamelCase);
    }

    internal static string? TryOptString(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString()
            : null;

    internal static int? TryOptInt(JsonElement e, string name)
    {
        // A string that is not an integer, or a number outside the Int32 range, yields null rather
        // than an error.
        if (!e.TryGetProperty(name, out var v)) return null;
        // A numeric string ("skip":"0") is accepted as well as a JSON number.
        return v.ValueKind switch
        {
            JsonValueKind.Number when v.TryGetInt32(out var n) => n,
            JsonValueKind.String when int.TryParse(v.GetString(),
                System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out var n) => n,
            _ => null
        };
    }
}
