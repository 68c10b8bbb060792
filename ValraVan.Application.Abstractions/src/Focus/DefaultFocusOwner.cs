/*
 * Immutable record tying a user id and email to a storage user key.
 */
namespace ValraVan.Application.Abstractions.Focus;

public sealed record DefaultFocusOwner(
    string UserId,
    string Email,
    string StorageUserKey);
