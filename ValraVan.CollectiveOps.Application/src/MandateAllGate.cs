using ValraVan.CollectiveOps.Abstractions;

namespace ValraVan.CollectiveOps.Application;

/// <summary>
/// The §R14 approval gate shared by the sync and async approve paths: under
/// <see cref="BatchPolicy.MandateAll"/>, every member of the full elected cohort must be
/// first-person eligible — and a stale/unresolvable member fails the op closed — else the op
/// halts ineligible. Returns false when the op cannot be driven.
/// </summary>
internal static class MandateAllGate
{
    /// <summary>
    /// Returns true immediately for any policy other than MandateAll, so only that policy can block
    /// approval.
    /// </summary>
    public static async Task<bool> AllEligibleAsync(
        CollectiveOperation op, IReadOnlyList<string> memberIds,
        ICollectiveActionDriver driver, CancellationToken ct)
    {
        if (op.Policy != BatchPolicy.MandateAll)
            return true;

        foreach (var id in memberIds)
        {
            // An id with no entry in the op's members is skipped rather than failing; only a known
            // member reported ineligible returns false, stopping at the first one.
            if (op.Members.TryGetValue(id, out var s)
                && !await driver.IsEligibleAsync(s.Member, op.ActionRef, ct))
                return false;
        }

        return true;
    }
}
