/*
 * Manages realm members for the UI through the user-admin client: listing them with admin and self
 * flags, inviting, granting or revoking the admin role, and deleting. The guards against deleting
 * oneself or removing the last admin re-read the member list before acting, so they see only what
 * ListAsync returns. Each successful change is written to the audit log with the caller as actor.
 * Exceptions from the admin client during invite, role change and delete are logged and returned
 * as failure results instead of being thrown.
 */
using ValraVan.Identity.Abstractions;
using ValraVan.Application.Audit;
using ValraVan.UI.Abstractions;
using ValraVan.UI.Abstractions.Models;
using ValraVan.UI.Abstractions.Services;
using Microsoft.Extensions.Logging;

namespace ValraVan.Api.Services;

/// <summary>
/// Member management delegated to <see cref="IKeycloakUserAdmin"/> (email-as-username).
/// Self-modification guards (no self-delete, no last-admin removal) live HERE.
/// </summary>
public sealed class ServerMembersService : IUiMembersService
{
    /// <summary>
    /// Compared ignoring case when flagging admins, but passed as written when creating members or
    /// changing roles.
    /// </summary>
    private const string AdminRole = "admin";

    private readonly IKeycloakUserAdmin _admin;
    private readonly IIdentityContext _identity;
    private readonly IAuditLogger _audit;
    private readonly ILogger<ServerMembersService> _logger;

    public ServerMembersService(IKeycloakUserAdmin admin, IIdentityContext identity, IAuditLogger audit,
        ILogger<ServerMembersService> logger)
    {
        _admin    = admin;
        _identity = identity;
        _audit    = audit;
        _logger   = logger;
    }

    public async Task<IReadOnlyList<UiMember>> ListAsync(CancellationToken ct = default)
    {
        // The caller's email is compared, ignoring case, with both each member's email and
        // username; when the caller has no email, no member is flagged as self.
        var self    = _identity.Email;
        // The last-admin and self checks in this class count only the members this call returns.
        var members = await _admin.ListMembersAsync(200, ct);
        return members
            .Select(m => new UiMember(
                m.Id, m.Username, m.Email, m.Enabled,
                IsAdmin: m.RealmRoles.Contains(AdminRole, StringComparer.OrdinalIgnoreCase),
                Roles:   m.RealmRoles,
                IsSelf:  self is not null &&
                         (string.Equals(m.Email, self, StringComparison.OrdinalIgnoreCase) ||
                          string.Equals(m.Username, self, StringComparison.OrdinalIgnoreCase))))
            .OrderBy(m => m.Username, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    public async Task<UiMemberActionResult> InviteAsync(string email, string temporaryPassword, bool admin,
        CancellationToken ct = default)
    {
        // Only trimming and an '@' check happen here: " a@b " passes as "a@b", while "alice" fails
        // before the admin client is called.
        email = email.Trim();
        if (!email.Contains('@'))
            return UiMemberActionResult.Fail("A valid email address is required (email-as-username).");
        if (temporaryPassword.Length < 12)
            return UiMemberActionResult.Fail("Temporary password must be at least 12 characters.");

        try
        {
            // Non-admin invites pass an empty role list.
            var roles = admin ? new[] { AdminRole } : Array.Empty<string>();
            var id    = await _admin.CreateMemberAsync(email, temporaryPassword, roles, ct);

            // Audited only after creation succeeds, using the id returned by the admin client.
            Audit(AuditAction.Create, "member", id, $"Invited {email}" + (admin ? " (admin)" : ""));
            return UiMemberActionResult.Ok($"Invited {email}. They must change the temporary password at first login.");
        }
        catch (Exception ex)
        {
            // The exception message is also returned to the UI in the failure text.
            _logger.LogWarning(ex, "Member invite failed for {Email}", email);
            return UiMemberActionResult.Fail("Invite failed: " + ex.Message);
        }
    }

    public async Task<UiMemberActionResult> SetAdminAsync(string userId, bool admin, CancellationToken ct = default)
    {
        // Only revocation is guarded; granting admin skips the member lookup entirely.
        if (!admin && await WouldRemoveLastAdminAsync(userId, ct))
            return UiMemberActionResult.Fail("Cannot revoke the last admin — assign another admin first.");

        try
        {
            await _admin.SetRealmRoleAsync(userId, AdminRole, granted: admin, ct: ct);
            Audit(AuditAction.Update, "member", userId, admin ? "Granted admin" : "Revoked admin");
            return UiMemberActionResult.Ok(admin ? "Admin granted." : "Admin revoked.");
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Role change failed for {UserId}", userId);
            return UiMemberActionResult.Fail("Role change failed: " + ex.Message);
        }
    }

    public async Task<UiMemberActionResult> DeleteAsync(string userId, CancellationToken ct = default)
    {
        // The lookup, self check and admin count share one list fetched up front. With two admins,
        // deleting one passes; with one admin left, deleting that admin fails.
        var members = await ListAsync(ct);
        var target  = members.FirstOrDefault(m => m.Id == userId);
        if (target is null) return UiMemberActionResult.Fail("Member not found.");
        if (target.IsSelf) return UiMemberActionResult.Fail("You cannot delete your own account.");
        if (target.IsAdmin && members.Count(m => m.IsAdmin) <= 1)
            return UiMemberActionResult.Fail("Cannot delete the last admin — assign another admin first.");

        try
        {
            await _admin.DeleteMemberAsync(userId, ct);
            Audit(AuditAction.Delete, "member", userId, $"Deleted member {target.Username}");
            return UiMemberActionResult.Ok($"Deleted {target.Username}.");
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Member delete failed for {UserId}", userId);
            return UiMemberActionResult.Fail("Delete failed: " + ex.Message);
        }
    }

    private async Task<bool> WouldRemoveLastAdminAsync(string userId, CancellationToken ct)
    {
        var members = await ListAsync(ct);
        var target  = members.FirstOrDefault(m => m.Id == userId);
        // False when the user is not among the listed members, so revocation then goes ahead.
        return target is not null && target.IsAdmin && members.Count(m => m.IsAdmin) <= 1;
    }

    private void Audit(AuditAction action, string resourceType, string resourceId, string description)
    {
        // The actor falls back from email to user id to the literal "unknown".
        _audit.Log(new AuditEvent
        {
            Action       = action,
            ActorId      = _identity.Email ?? _identity.UserId ?? "unknown",
            ActorType    = ActorType.User,
            TenantId     = _identity.TenantId,
            ResourceType = resourceType,
            ResourceId   = resourceId,
            Source       = "members-ui",
            Description  = description,
        });
    }
}
