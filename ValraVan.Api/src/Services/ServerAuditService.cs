/*
 * Adapts audit-log queries for the UI layer: each public query passes its filters to the injected
 * logger, then converts every returned event into a UI event. Enum fields are carried across as
 * their names, action filters are translated into the log's action type first, and resource
 * queries run without time bounds. The logger is the only state the class holds.
 */
using ValraVan.Application.Audit;
using ValraVan.UI.Abstractions;
using ValraVan.UI.Abstractions.Models;
using ValraVan.UI.Abstractions.Services;

namespace ValraVan.Api.Services;

public sealed class ServerAuditService : IUiAuditService
{
    private readonly IAuditLogger _auditLogger;

    public ServerAuditService(IAuditLogger auditLogger) => _auditLogger = auditLogger;

    public async Task<IReadOnlyList<UiAuditEvent>> GetRecentAsync(int limit, CancellationToken ct)
    {
        var events = await _auditLogger.GetRecentAsync(limit, ct);
        return MapAll(events);
    }

    public async Task<IReadOnlyList<UiAuditEvent>> GetByActorAsync(
        string actorId, DateTime? from, DateTime? until, int limit, CancellationToken ct)
    {
        var events = await _auditLogger.GetByActorAsync(actorId, from, until, limit, ct);
        return MapAll(events);
    }

    public async Task<IReadOnlyList<UiAuditEvent>> GetByActionAsync(
        UiAuditAction action, DateTime? from, DateTime? until, int limit, CancellationToken ct)
    {
        // The translation runs before the query, so an action with no matching case throws before
        // the logger is called.
        var mapped = MapAction(action);
        var events = await _auditLogger.GetByActionAsync(mapped, from, until, limit, ct);
        return MapAll(events);
    }

    public async Task<IReadOnlyList<UiAuditEvent>> GetByResourceAsync(
        string resourceType, string resourceId, int limit, CancellationToken ct)
    {
        // Both time bounds are null, so a resource query covers every time and is limited only by
        // limit.
        var events = await _auditLogger.GetByResourceAsync(
            resourceType, resourceId, from: null, until: null, limit, ct);
        return MapAll(events);
    }

    /// <summary>
    /// Keeps the logger's order, and an empty result gives an empty list.
    /// </summary>
    private static List<UiAuditEvent> MapAll(IReadOnlyList<AuditEvent> events) =>
        events.Select(Map).ToList();

    /// <summary>
    /// Enum values become their member names, so AuditAction.Login arrives as "Login".
    /// </summary>
    private static UiAuditEvent Map(AuditEvent e) => new UiAuditEvent(
        e.Timestamp,
        e.Action.ToString(),
        e.Outcome.ToString(),
        e.ActorId,
        e.ActorType.ToString(),
        e.ResourceType,
        e.ResourceId,
        e.Operation);

    /// <summary>
    /// Each UI action pairs with the log action of the same name; a new UiAuditAction member needs
    /// its own case or queries for it throw ArgumentOutOfRangeException.
    /// </summary>
    private static AuditAction MapAction(UiAuditAction action) => action switch
    {
        UiAuditAction.Login => AuditAction.Login,
        UiAuditAction.Logout => AuditAction.Logout,
        UiAuditAction.Create => AuditAction.Create,
        UiAuditAction.Update => AuditAction.Update,
        UiAuditAction.Delete => AuditAction.Delete,
        UiAuditAction.Search => AuditAction.Search,
        UiAuditAction.ToolInvocation => AuditAction.ToolInvocation,
        UiAuditAction.PluginExecution => AuditAction.PluginExecution,
        UiAuditAction.UnauthorizedAccess => AuditAction.UnauthorizedAccess,
        _ => throw new ArgumentOutOfRangeException(nameof(action), action, null)
    };
}
