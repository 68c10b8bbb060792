using ValraVan.Application.Abstractions;
using ValraVan.Plugin.Abstractions;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace ValraVan.Api.WebSocket;

/// <summary>
/// Resolves the bridge-tool assignment for a request: the live connections the scope
/// is enrolled for, and the operations those connections may run.
///
/// The agent set reads the live <see cref="IBridgeConnectionRegistry"/> directly,
/// scope-filtered. The plugin set is this hub's catalog of edge-delivered plugins
/// that have a name and at least one operation and are not disabled for the tenant.
/// </summary>
public sealed class BridgeAssignmentProvider : IBridgeAssignmentProvider
{
    private readonly IBridgeConnectionRegistry _registry;
    private readonly ILogger<BridgeAssignmentProvider> _logger;
    private readonly PluginDeliveryOptions _delivery;
    private readonly IEdgePluginEnablementStore? _enablement;

    public BridgeAssignmentProvider(
        IBridgeConnectionRegistry registry,
        ILogger<BridgeAssignmentProvider> logger,
        IOptions<PluginDeliveryOptions>? delivery = null,
        IEdgePluginEnablementStore? enablement = null)
    {
        _registry = registry;
        _logger = logger;
        // With no options bound, an empty default catalog means no plugins are assigned.
        _delivery = delivery?.Value ?? new PluginDeliveryOptions();
        _enablement = enablement;
    }

    private List<BridgeAssignmentPlugin> EdgePlugins(IReadOnlySet<string> disabled) =>
        _delivery.Plugins
            .Where(p => !string.IsNullOrWhiteSpace(p.Name) && p.Operations.Count > 0 && !disabled.Contains(p.Name))
            .Select(p => new BridgeAssignmentPlugin(p.Name, p.Operations.ToArray()))
            .ToList();

    public async Task<BridgeAssignment> GetAssignmentAsync(ScopeContext scope, string? bridgeId = null, CancellationToken ct = default)
    {
        // Stamped before the reads, so the epoch marks when resolution began.
        var epoch = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        IReadOnlyList<string> refs;
        try { refs = await _registry.GetRefsAsync(scope.TenantId, scope.UserId, bridgeId, ct).ConfigureAwait(false); }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Bridge assignment: registry read failed for {User} — authorizing none", scope.UserId);
            refs = Array.Empty<string>();
        }
        // Resolved per call.
        var disabled = _enablement is null
            ? new HashSet<string>()
            : await _enablement.GetDisabledAsync(scope.TenantId, ct).ConfigureAwait(false);
        // Plugins without a name or without operations are dropped, as are names the tenant has
        // disabled; the disabled check uses that set's own comparer.
        var eps = EdgePlugins(disabled);
        _logger.LogInformation(
            "Bridge assignment user={User} refs={Refs} plugins={Plugins}",
            scope.UserId, refs.Count, eps.Count);
        return new BridgeAssignment(epoch, refs, eps);
    }
}
