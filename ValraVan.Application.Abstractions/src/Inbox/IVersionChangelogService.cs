/*
 * Derives changelog text for a work unit, optionally limited to entries since a UTC time, and
 * names its Source.
 */
using ValraVan.Plugin.Abstractions;

namespace ValraVan.Application.Abstractions.Inbox;

public interface IVersionChangelogService
{
    string Source { get; }

    Task<string> DeriveAsync(string workUnitId, DateTime? sinceUtc, ScopeContext scope, CancellationToken ct = default);
}
