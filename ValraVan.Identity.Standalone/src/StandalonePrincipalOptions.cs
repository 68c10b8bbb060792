namespace ValraVan.Identity.Standalone;

/// <summary>
/// Defaults give a usable principal with no configuration at all.
/// </summary>
public sealed class StandalonePrincipalOptions
{
    public const string AdminRole = "admin";

    public string UserId { get; set; } = "local-user";

    public string TenantId { get; set; } = "local";

    public string Email { get; set; } = "local@localhost";

    public string DisplayName { get; set; } = "Local User";

    public string ClientId { get; set; } = "valravan-standalone";

    /// <summary>
    /// Explicit tenant roles. <see cref="AdminRole"/> is always added; duplicates are de-duplicated.
    /// </summary>
    public IList<string> Roles { get; } = new List<string>();

    /// <summary>Effective roles: <see cref="AdminRole"/> plus <see cref="Roles"/>, trimmed and distinct.</summary>
    public IReadOnlyList<string> EffectiveRoles =>
        Roles.Prepend(AdminRole)
            .Where(r => !string.IsNullOrWhiteSpace(r))
            .Select(r => r.Trim())
            .Distinct(StringComparer.Ordinal)
            .ToList();
}
