namespace ValraVan.Plugin.Abstractions.Consent;

public enum ConsentRuleSource
{
    /// <summary>
    /// Numeric order runs System, Admin, User; existing values must keep their numbers.
    /// </summary>
    System = 0,
    Admin = 1,
    User = 2,
}
