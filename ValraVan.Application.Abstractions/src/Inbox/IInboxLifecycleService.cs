/*
 * Moves an inbox aggregate, looked up by its key, through lifecycle operations on behalf of a
 * caller scope. Each operation returns the resulting InboxAggregate, so callers get the updated
 * state without issuing a second read.
 */
using ValraVan.Domain.Inbox;
using ValraVan.Plugin.Abstractions;

namespace ValraVan.Application.Abstractions.Inbox;

public interface IInboxLifecycleService
{
    Task<InboxAggregate> AckAsync(string aggregateKey, ScopeContext scope, CancellationToken ct = default);
    Task<InboxAggregate> DeferAsync(string aggregateKey, DateTime until, ScopeContext scope, CancellationToken ct = default);
    /// <summary>
    /// The notes argument is nullable, so a resolution can be recorded with an outcome and no
    /// notes.
    /// </summary>
    Task<InboxAggregate> ResolveAsync(string aggregateKey, InboxResolution resolution, string? notes, ScopeContext scope, CancellationToken ct = default);
    Task<InboxAggregate> ReopenAsync(string aggregateKey, string reason, ScopeContext scope, CancellationToken ct = default);
    Task<InboxAggregate> EscalateAsync(string aggregateKey, int newLevel, EscalationDirective directive, ScopeContext scope, CancellationToken ct = default);
    Task<InboxAggregate> CommentAsync(string aggregateKey, string text, ScopeContext scope, CancellationToken ct = default);
}
