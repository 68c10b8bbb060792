namespace ValraVan.UI.Abstractions.Models;

/// <summary>
/// <paramref name="OperationString"/> keeps the <c>connector.kind[.role]</c> scheme
/// (role suffix only for credential-port roles other than <c>credentials</c>). Granting to an
/// operation not in the plugin's runtime-exposed set is permitted: the kernel authorizes on
/// the string and readiness reports missing grants as Blocked.
/// </summary>
public sealed record UiSetOperationConsentRequest(
    string PluginKey,
    string OperationString,
    UiConsentLevel Level,
    DateTime? ExpiresAt);
