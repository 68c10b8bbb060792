namespace ValraVan.Workflow.Abstractions;

/// <summary>
/// Structured workflow identifier: <c>case:{tenant}:{defId}:{caseGuid}</c>
/// (architecture §15.6). The tenant is embedded so stream ownership survives
/// authentication, deployment, and async processing contexts that do not
/// carry ambient security context — the event store is a data plane, not a
/// security context (§4.11, §7.3).
/// </summary>
public static class WorkflowId
{
    /// <summary>Stream namespace shared by kernel streams and workflow ids.</summary>
    public const string Prefix = "case";

    /// <summary>
    /// Extracts the owning tenant from a structured workflow id. Returns
    /// <c>null</c> when the id is not canonical.
    /// </summary>
    public static string? TenantOf(string? caseId)
    {
        // Null, empty and whitespace ids are not canonical and yield no tenant.
        if (string.IsNullOrWhiteSpace(caseId))
        {
            return null;
        }

        // Only the prefix and tenant segments are checked: "case:acme" yields "acme", and extra
        // colons in later segments are not rejected.
        var parts = caseId.Split(':');
        if (parts.Length < 3
            || !string.Equals(parts[0], Prefix, StringComparison.Ordinal))
        {
            return null;
        }

        // A blank tenant segment, as in "case::x", counts as no tenant rather than an empty
        // tenant.
        return string.IsNullOrWhiteSpace(parts[1]) ? null : parts[1];
    }

    /// <summary>
    /// Tenant extraction resolved through a live tenant roster (INVARIANTS
    /// I17.3), used where a workflow still on an old alias must be
    /// attributed to the tenant it now belongs to — e.g. billing meters
    /// (§14.1). Without an oracle (<paramref name="aliases"/> null) it is
    /// equivalent to <see cref="TenantOf(string?)"/>.
    /// </summary>
    public static string? TenantOf(string? caseId, ITenantAliases? aliases)
    {
        // The alias oracle is called even when the id yields no tenant, so it receives null for
        // non-canonical ids.
        return aliases == null ? TenantOf(caseId) : aliases.Current(TenantOf(caseId));
    }
}
