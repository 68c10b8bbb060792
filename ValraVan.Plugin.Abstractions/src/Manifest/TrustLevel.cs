namespace ValraVan.Plugin.Abstractions.Manifest;

/// <summary>
/// Trust level of a plugin.
/// </summary>
public enum TrustLevel
{
    /// <summary>User plugin from manifest only.</summary>
    Sandbox = 0,

    /// <summary>User plugin with loadable code.</summary>
    Standard = 1,

    /// <summary>Space admin plugin.</summary>
    Elevated = 2,

    /// <summary>Site admin plugin.</summary>
    System = 3,

    /// <summary>Community plugin; the default given to a synthetic manifest.</summary>
    Community = 4,

    /// <summary>First-party plugin; consent auto-granted when no rule matches.</summary>
    Internal = 5,

    /// <summary>Third-party plugin; consent denied when no rule matches.</summary>
    External = 6,
}
