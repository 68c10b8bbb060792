/*
 * A version scheme formats a ledger as a core or working version for a given time, reads the major
 * number from a version string and reports whether it is calendar-based; a resolver picks one
 * scheme per tenant and work unit.
 */
using ValraVan.Domain.Aggregates;

namespace ValraVan.Application.Abstractions.Versioning;

public interface IVersionScheme
{
    string Scheme { get; }
    bool IsCalendar { get; }

    string FormatCore(VersionLedger ledger, DateTimeOffset releaseAt);
    string FormatWorking(VersionLedger ledger, DateTimeOffset previewAt);
    int MajorOf(string version);
}

public interface IVersionSchemeResolver
{
    Task<IVersionScheme> ResolveAsync(string tenantId, string workUnitId, CancellationToken ct = default);
}
