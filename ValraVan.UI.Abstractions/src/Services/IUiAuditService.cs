using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using ValraVan.UI.Abstractions.Models;

namespace ValraVan.UI.Abstractions.Services
{
    /// <summary>Read-only facade over audit events for an audit-log browser page.</summary>
    public interface IUiAuditService
    {
        /// <summary>
        /// Newest events across all actors, capped at limit (100 unless given).
        /// </summary>
        Task<IReadOnlyList<UiAuditEvent>> GetRecentAsync(
            int limit = 100, CancellationToken ct = default);

        /// <summary>Events by one actor over [from, until), newest first. Null bounds
        /// leave the range open.</summary>
        Task<IReadOnlyList<UiAuditEvent>> GetByActorAsync(
            string actorId, DateTime? from = null, DateTime? until = null,
            int limit = 100, CancellationToken ct = default);

        /// <summary>Events of one action kind over [from, until), newest first.</summary>
        Task<IReadOnlyList<UiAuditEvent>> GetByActionAsync(
            UiAuditAction action, DateTime? from = null, DateTime? until = null,
            int limit = 100, CancellationToken ct = default);

        /// <summary>Events touching one resource type, optionally one instance.</summary>
        Task<IReadOnlyList<UiAuditEvent>> GetByResourceAsync(
            string resourceType, string? resourceId = null,
            int limit = 100, CancellationToken ct = default);
    }
}
