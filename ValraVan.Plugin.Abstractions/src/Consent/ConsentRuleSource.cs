namespace ValraVan.Plugin.Abstractions.Consent;

public enum ConsentRuleSource
{
    /// <summary>
    /// Numeric order runs System, Admin, User; existing values must keep their numbers.
    /// </summary>
    System = 0,
    Admin = 1,
    User = 2,

    /// <summary>Declared in a manifest.</summary>
    Manifest = 3,

    /// <summary>Declared by a loaded plugin itself.</summary>
    PluginDeclared = 4,

    /// <summary>Established at runtime via the consent callback and persisted back.</summary>
    UserGranted = 5,

    /// <summary>Built-in host default.</summary>
    SystemDefault = 6,

    /// <summary>Default derived from the manifest's operation categories.</summary>
    ManifestDefault = 7,

    /// <summary>Read from application configuration.</summary>
    AppConfig = 8,

    /// <summary>Short-lived grant that expires.</summary>
    Ephemeral = 9,

    /// <summary>Tenant-wide rule.</summary>
    Tenant = 10,
}
