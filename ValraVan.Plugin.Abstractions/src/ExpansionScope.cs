/*
 * Enums that name what an expansion covers and how long it lasts.
 */
namespace ValraVan.Plugin.Abstractions;

public enum ExpansionType
{
    AllProjects,
    AllTenants,
    Specific
}

public enum ExpansionDuration
{
    ThisCallOnly,
    Session,
    Custom
}
