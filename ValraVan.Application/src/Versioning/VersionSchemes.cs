using System.Globalization;
using ValraVan.Application.Abstractions.Versioning;
using ValraVan.Domain.Aggregates;

namespace ValraVan.Application.Versioning;

/// <summary>Semantic versioning: the ledger's own core and working versions.</summary>
public sealed class SemVerVersionScheme : IVersionScheme
{
    public string Scheme => "semver";

    public bool IsCalendar => false;

    public string FormatCore(VersionLedger ledger, DateTimeOffset releaseAt) => ledger.DeriveCoreVersion();

    public string FormatWorking(VersionLedger ledger, DateTimeOffset previewAt) => ledger.DeriveWorkingVersion();

    public int MajorOf(string version) => VersionLedger.MajorOf(version);
}

/// <summary>
/// Calendar versioning <c>YYYY.M.N</c>: N counts the releases of that month from 0, continuing
/// from the last finalized version when it is of the same month. Calendar lines are stageless.
/// </summary>
public sealed class CalVerVersionScheme : IVersionScheme
{
    public string Scheme => "calver";

    public bool IsCalendar => true;

    public string FormatCore(VersionLedger ledger, DateTimeOffset releaseAt)
    {
        var month = $"{releaseAt.UtcDateTime.Year}.{releaseAt.UtcDateTime.Month}";
        var parts = ledger.LastFinalized.Split('.');
        var next = parts.Length == 3 && $"{parts[0]}.{parts[1]}" == month
                   && int.TryParse(parts[2], NumberStyles.None, CultureInfo.InvariantCulture, out var n)
            ? n + 1
            : 0;
        return $"{month}.{next}";
    }

    public string FormatWorking(VersionLedger ledger, DateTimeOffset previewAt) => FormatCore(ledger, previewAt);

    public int MajorOf(string version) => VersionLedger.MajorOf(version);
}

/// <summary>
/// Picks the scheme named by the work unit's versioning policy (<c>VersionScheme</c>), ignoring
/// case; an unknown name falls back to <c>semver</c>.
/// </summary>
public sealed class VersionSchemeResolver(IEnumerable<IVersionScheme> schemes, IVersioningPolicyConfigLoader policies) : IVersionSchemeResolver
{
    private readonly IReadOnlyList<IVersionScheme> _schemes = schemes.ToList();

    public async Task<IVersionScheme> ResolveAsync(string tenantId, string workUnitId, CancellationToken ct = default)
    {
        var policy = await policies.GetAsync(tenantId, workUnitId, ct).ConfigureAwait(false);
        return _schemes.FirstOrDefault(s => string.Equals(s.Scheme, policy.VersionScheme, StringComparison.OrdinalIgnoreCase))
               ?? _schemes.FirstOrDefault(s => s.Scheme == "semver")
               ?? new SemVerVersionScheme();
    }
}
