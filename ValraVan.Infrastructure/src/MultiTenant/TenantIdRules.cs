using System.Text.RegularExpressions;

namespace ValraVan.Infrastructure.MultiTenant;

/// <summary>
/// What a tenant or user id must look like before it is built into a storage path or key without
/// escaping: 1-128 characters of letters, digits, '.', '_', '-' or '@', starting with a letter or digit.
/// </summary>
public static partial class TenantIdRules
{
    /// <summary>True when <paramref name="id"/> is safe to use as a storage key.</summary>
    public static bool IsValid(string? id) => id is not null && Shape().IsMatch(id);

    [GeneratedRegex("^[A-Za-z0-9][A-Za-z0-9._@-]{0,127}\\z")]
    private static partial Regex Shape();
}
