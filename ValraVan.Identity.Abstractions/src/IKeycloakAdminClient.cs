namespace ValraVan.Identity.Abstractions;

/// <summary>
/// The whole Keycloak admin surface in one contract: user attributes, attribute lookup,
/// profile, realm roles and governed membership. Keycloak and the standalone directory
/// each implement it once and forward the narrower contracts to it.
/// </summary>
public interface IKeycloakAdminClient :
    IKeycloakUserAttributes,
    IKeycloakUserLookup,
    IKeycloakUserProfile,
    IKeycloakUserRoles,
    IKeycloakUserAdmin
{
}
