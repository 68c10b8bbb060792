namespace ValraVan.Identity.Abstractions;

public interface IKeycloakUserAdmin
{
    /// <summary>
    /// max caps how many members come back, and it defaults to 200.
    /// </summary>
    Task<IReadOnlyList<KeycloakMember>> ListMembersAsync(int max = 200, CancellationToken ct = default);

    /// <summary>Creates an account and returns its user id.</summary>
    Task<string> CreateMemberAsync(
        string email, string temporaryPassword, IReadOnlyList<string> realmRoles, CancellationToken ct = default);

    /// <summary>Grants (<paramref name="granted"/> true) or revokes a realm role.</summary>
    Task SetRealmRoleAsync(string userId, string role, bool granted, CancellationToken ct = default);

    /// <summary>
    /// Identifies the account by the user id that CreateMemberAsync returns.
    /// </summary>
    Task DeleteMemberAsync(string userId, CancellationToken ct = default);
}
