/*
 * Audit outcome values, numbered explicitly from Success at zero to InProgress at five.
 */
namespace ValraVan.UI.Abstractions.Models;

public enum UiAuditOutcome
{
    Success = 0,
    Failure = 1,
    Denied = 2,
    RateLimited = 3,
    ValidationFailed = 4,
    InProgress = 5
}
