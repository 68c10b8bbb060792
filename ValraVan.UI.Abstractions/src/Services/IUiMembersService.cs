/*
 * Lists the tenant's members and offers invite, admin-flag and delete actions, keyed by email or
 * user id, each returning a UiMemberActionResult.
 */
using ValraVan.UI.Abstractions.Models;

namespace ValraVan.UI.Abstractions.Services;

/// <summary>Tenant member management contract.</summary>
public interface IUiMembersService
{
    Task<IReadOnlyList<UiMember>> ListAsync(CancellationToken ct = default);
    /// <summary>
    /// The member's admin flag is chosen at invite time, along with a temporary password.
    /// </summary>
    Task<UiMemberActionResult> InviteAsync(string email, string temporaryPassword, bool admin, CancellationToken ct = default);
    Task<UiMemberActionResult> SetAdminAsync(string userId, bool admin, CancellationToken ct = default);
    Task<UiMemberActionResult> DeleteAsync(string userId, CancellationToken ct = default);
}
