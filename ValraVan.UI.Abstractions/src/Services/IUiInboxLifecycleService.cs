/*
 * Reads and changes the local lifecycle of one inbox aggregate; every call addresses it by
 * aggregate key.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using ValraVan.UI.Abstractions.Models;

namespace ValraVan.UI.Abstractions.Services;

/// <summary>Local lifecycle of one inbox aggregate: ack, defer, resolve, reopen, escalate and comment.</summary>
public interface IUiInboxLifecycleService
{
    Task<UiInboxAggregate> GetAggregateAsync(string aggregateKey, CancellationToken ct = default);
    Task AckAsync(string aggregateKey, CancellationToken ct = default);
    Task DeferAsync(string aggregateKey, DateTime until, CancellationToken ct = default);
    /// <summary>
    /// The resolution is either Completed or Rejected; notes are optional.
    /// </summary>
    Task ResolveAsync(string aggregateKey, UiInboxResolution resolution, string? notes = null, CancellationToken ct = default);
    /// <summary>
    /// The reason for reopening may be null.
    /// </summary>
    Task ReopenAsync(string aggregateKey, string? reason, CancellationToken ct = default);
    /// <summary>
    /// Escalation passes the new level as an explicit number, together with a
    /// UiEscalationDirective.
    /// </summary>
    Task EscalateAsync(string aggregateKey, int newLevel, UiEscalationDirective directive, CancellationToken ct = default);
    Task CommentAsync(string aggregateKey, string text, CancellationToken ct = default);
}
