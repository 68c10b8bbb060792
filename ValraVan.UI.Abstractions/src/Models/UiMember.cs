/*
 * Records that carry a member's details to the UI and report whether an action on a member
 * succeeded.
 */
namespace ValraVan.UI.Abstractions.Models;

public sealed record UiMember(
    string Id,
    string Username,
    string? Email,
    bool Enabled,
    bool IsAdmin,
    IReadOnlyList<string> Roles,
    bool IsSelf);

public sealed record UiMemberActionResult(bool Success, string? Message = null)
{
    public static UiMemberActionResult Ok(string? message = null) => new(true, message);
    /// <summary>
    /// Unlike Ok, Fail declares its message non-nullable and gives it no default.
    /// </summary>
    public static UiMemberActionResult Fail(string message) => new(false, message);
}
