using System;

namespace ValraVan.Application.Abstractions.Identity;

/// <summary>
/// A user's own email change.
/// </summary>
public sealed record UserProfileUpdated(
    string TenantId,
    string UserId,
    string OldEmail,
    string NewEmail,
    DateTime ChangedAtUtc);
