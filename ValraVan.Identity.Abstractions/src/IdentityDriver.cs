using Microsoft.Extensions.Configuration;

namespace ValraVan.Identity.Abstractions;

/// <summary>
/// Which identity driver serves tokens. <c>Identity:Provider</c> decides how tokens are validated.
/// </summary>
public static class IdentityDriver
{
    /// <summary>Capability that selects which identity driver a host loads.</summary>
    public const string Capability = "Identity";

    /// <summary>Configuration key naming the identity provider (a <see cref="Capability"/> driver).</summary>
    public const string Key = "Identity:Provider";

    /// <summary>
    /// Driver names are compared ignoring case, so "SingleP rincipal" and "SINGLEPRINCIPAL" both
    /// match.
    /// </summary>
    public const string SinglePrincipal = "singleprincipal";

    public const string Keycloak = "keycloak";

    public const string ProfileKey = "Hosting:Profile";
    private const string StandaloneProfile = "Standalone";

    /// <summary>
    /// Returns the driver to use when <see cref="Key"/> is unset, resolved by the host's
    /// install profile: the <c>Standalone</c> profile selects <see cref="SinglePrincipal"/>,
    /// while any other profile selects Keycloak.
    /// </summary>
    public static string DefaultFor(bool isStandalone) =>
        isStandalone ? SinglePrincipal : Keycloak;

    /// <summary>True when the host runs the Standalone (local/dev) install profile.</summary>
    public static bool IsStandaloneProfile(IConfiguration configuration)
    {
        ArgumentNullException.ThrowIfNull(configuration);
        // An unset profile gives null, which never equals Standalone, so a missing profile means
        // Keycloak.
        return string.Equals(configuration[ProfileKey], StandaloneProfile, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>True when the resolved <see cref="Key"/> driver is the single-principal driver.</summary>
    public static bool IsSinglePrincipal(IConfiguration configuration)
    {
        ArgumentNullException.ThrowIfNull(configuration);
        var configured = configuration[Key];
        // A blank or whitespace-only value falls back to the profile default; any other value is
        // trimmed, so " keycloak " still matches.
        var chosen = string.IsNullOrWhiteSpace(configured)
            ? DefaultFor(IsStandaloneProfile(configuration))
            : configured.Trim();
        return string.Equals(chosen, SinglePrincipal, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Explains why <paramref name="chosen"/> can't start under this host's configuration, or
    /// null when it can. Only the Keycloak driver validates against an OAuth realm, so only it is
    /// checked — the single-principal driver has no realm to configure.</summary>
    public static Func<string, string?> WhyUnavailable(IConfiguration configuration)
    {
        ArgumentNullException.ThrowIfNull(configuration);
        // The check runs when the delegate is called, not when it is created, so configuration
        // changes made in between are seen.
        return chosen =>
            !string.Equals(chosen, Keycloak, StringComparison.OrdinalIgnoreCase) ||
            !string.IsNullOrWhiteSpace(configuration["Keycloak:Authority"])
                ? null
                : "Keycloak validates tokens against a realm, and Keycloak:Authority is not set. Set it, or choose 'singleprincipal' for a single-user install.";
    }
}
